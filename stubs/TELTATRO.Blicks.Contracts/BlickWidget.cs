// Stand-in for the host application's plug-in contract, which no registry serves.
namespace TELTATRO.Blicks.Contracts;

/// <summary>One component the host may place on its pages, by type.</summary>
public sealed record BlickWidget(string Name, Type ComponentType);
