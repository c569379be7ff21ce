// Stand-in for the host application's plug-in contract, which no registry serves.
namespace TELTATRO.Blicks.Contracts;

/// <summary>One link the host puts in its nav.</summary>
public sealed record BlickNavItem(string Title, string Href);
