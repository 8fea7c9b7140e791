namespace RalvoLin.Engine;

/// <summary>One maintenance step the elevated helper runs.</summary>
public sealed record OptimizeTask(string Title);

/// <summary>
/// Routine maintenance through one elevated helper run ("maintenance"): the DNS cache flush, and
/// the component store cleanup. The helper sets bit 4 and bit 5 of its exit code for each step
/// that failed.
/// </summary>
public static class OptimizeEngine
{
    /// <summary>The steps in the order of their bits, titled in the current language.</summary>
    public static IReadOnlyList<OptimizeTask> Tasks =>
        [new(Loc.L("刷新 DNS 缓存")), new(Loc.L("清理系统组件存储"))];

    public static Task<CleanResult> RunAsync(IProgress<ScanProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            ExecutionGate.Require();
            var tasks = Tasks;
            var result = new CleanResult();
            progress?.Report(new ScanProgress(tasks[0].Title, null, 0));
            int code = Elevated.Run("maintenance");
            // The helper did not run its steps: it failed, did not understand, or was declined.
            bool ran = code is not (1 or 2 or Elevated.Declined);
            for (int index = 0; index < tasks.Count; index++)
            {
                bool failed = !ran || (code & (1 << (4 + index))) != 0;
                if (failed)
                {
                    result.Failed++;
                    result.Failures.Add(tasks[index].Title);
                }
                else result.Deleted++;
                progress?.Report(new ScanProgress(tasks[index].Title, null, index + 1, null, null, failed));
            }
            return result;
        }, cancellationToken);
}
