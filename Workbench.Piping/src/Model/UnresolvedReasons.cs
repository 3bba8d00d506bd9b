namespace Workbench.Piping.Model;

/// <summary>The reason texts given for connections that could not be resolved, in one place.</summary>
public static class UnresolvedReasons
{
    /// <summary>The part named as connected is not in the model.</summary>
    public const string TargetNotInModel = "The part named as connected is not in the model";

    /// <summary>The part named as connected has no connection points, so there is no end to make.</summary>
    public const string TargetHasNoPorts = "The part named as connected has no connection points";
}
