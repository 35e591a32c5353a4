namespace ADGroupManagerWeb.Tests;

/// <summary>
/// Test classes that change the shared directory run one after another.
/// </summary>
[CollectionDefinition("Directory", DisableParallelization = true)]
public class DirectoryCollection
{
}
