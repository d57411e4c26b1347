namespace Selrilix.Tests;

/// <summary>
/// Tests that read or write the shared settings, schedules or versions files under
/// Constants.AppDataFolder run one after another.
/// </summary>
[CollectionDefinition("AppData")]
public class AppDataCollection;
