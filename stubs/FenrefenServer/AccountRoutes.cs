namespace FenrefenServer;

public static class AccountRoutes
{
    public static void MapAccountRoutes(this WebApplication app, ServerState state)
    {
    }
}
