/*
 * Possible results of an update attempt, including a self-update restart.
 */
namespace GardaLin.Launcher
{
    internal enum UpdateOutcome
    {
        UpToDate,
        Updated,
        Offline,
        Failed,
        NotWritable,
        GameRunning,
        NoGame,
        RestartForSelfUpdate
    }
}
