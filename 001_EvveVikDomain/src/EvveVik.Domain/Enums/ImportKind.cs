namespace EvveVik.Domain.Enums;

public enum ImportKind
{
    货商资料,
    分类资料,
    柜组资料,
    商品资料,
}
