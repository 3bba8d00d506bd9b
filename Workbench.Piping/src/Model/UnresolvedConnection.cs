/*
 * Records a component port whose named connection could not be resolved, and why.
 */
namespace Workbench.Piping.Model;

public sealed record UnresolvedConnection(string Component, int Port, string WantedName, string Reason);
