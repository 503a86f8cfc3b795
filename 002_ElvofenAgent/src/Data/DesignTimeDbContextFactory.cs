using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Elvofen.Agent.Data;

/// <summary>
/// Gives the EF Core tools (`dotnet ef migrations add`, `dotnet ef database update`) a context
/// to work with, neither knowing about nor affecting the runtime database path.
/// </summary>
internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AgentDbContext>
{
    /// <summary>
    /// A relative path, resolved against the tools' working directory, never the agent's data
    /// folder.
    /// </summary>
    public AgentDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AgentDbContext>().UseSqlite("Data Source=design-time.db").Options);
}
