namespace EvveVik.Domain.Enums;

public enum ImportKind
{
    货商资料,
    分类资料,
    柜组资料,
    商品资料,
    // 代码里的英文叫法，与上面的中文成员同值
    Supplier = 货商资料,
    Category = 分类资料,
    Department = 柜组资料,
    Product = 商品资料,
    BasicGoods = 商品资料,
}
