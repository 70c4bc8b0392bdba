namespace FenrefenServer;

public static class RunnerRoutes
{
    public static void MapRunnerRoutes(this WebApplication app, ServerState state)
    {
    }
}
