namespace EvveVik.Application.ProcessTracking;

/// <summary>
/// 由本程序启动的进程及其全部子孙进程（按进程快照的父子关系逐层展开）。
/// 结果包含根进程；父子关系成环或进程号自指时也会结束。
/// </summary>
public static class LaunchedProcessTreePolicy
{
    public static HashSet<int> ExpandDescendants(IEnumerable<int> roots, List<(int ProcessId, int ParentProcessId)> entries)
    {
        var result = roots.ToHashSet();
        var children = entries.Where(x => x.ProcessId != x.ParentProcessId)
            .ToLookup(x => x.ParentProcessId, x => x.ProcessId);
        var pending = new Queue<int>(result);
        while (pending.Count > 0)
            foreach (var child in children[pending.Dequeue()])
                if (result.Add(child))
                    pending.Enqueue(child);
        return result;
    }
}
