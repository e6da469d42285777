namespace FENSAREN.Launcher.Core.Update;

public static partial class SelfUpdateSwap
{
    /// <summary>Moves a file, trying <see cref="RollbackMoveAttempts"/> times <see cref="RollbackMoveDelay"/>
    /// apart (a launcher that is just exiting may still hold it); the last failure is rethrown.</summary>
    private static void MoveWithRetry(string from, string to)
    {
        // At most RollbackMoveAttempts tries. With 5 tries and 4 sleeps of 200 ms, that is about
        // 0.8 s of blocking before the last failure escapes.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(from, to);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < RollbackMoveAttempts)
            {
                Thread.Sleep(RollbackMoveDelay);
            }
        }
    }
}
