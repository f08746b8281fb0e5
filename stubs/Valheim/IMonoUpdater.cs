// Stand-in for Valheim's IMonoUpdater: the mark of components the game updates from its own lists.

public interface IMonoUpdater
{
}
