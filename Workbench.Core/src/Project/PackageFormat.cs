using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Workbench.Core.Project;

/// <summary>
/// The package formats.
///
/// <para>The 1.0 package was named <c>IFCViewer.Package</c>. Anything that
/// wrote that name is recognised by <see cref="LegacyName"/>, which is a
/// constant HERE and now ONLY here.</para>
///
/// <para><b>Two versions, not one: each format owns its own number and
/// refuses a higher one.</b> The product is two releases, and a reader built
/// for the one must turn away anything the other wrote.</para>
/// </summary>
public static class PackageFormat
{
    /// <summary>The 1.0 product's format name.</summary>
    public const string LegacyName = "IFCViewer.Package";
    /// <summary>The latest version the 1.0 product's reader understands.</summary>
    public const int LegacyVersion = 1;
    /// <summary>
    /// The extension differs from ProjectExtension, so the file name alone identifies which product
    /// wrote a package.
    /// </summary>
    public const string LegacyExtension = ".ifcpack";

    /// <summary>This product's own format name.</summary>
    public const string ProjectName = "Workbench.Project";
    /// <summary>The latest format this application's own reader understands.</summary>
    public const int ProjectVersion = 2;
    /// <summary>
    /// A reader must reject a manifest whose Version is higher than this number for its own format.
    /// </summary>
    public const string ProjectExtension = ".workbench";

    /// <summary>The highest format <paramref name="format"/> has a reader
    /// for, or <c>null</c> for a format no Workbench has ever written.</summary>
    public static int? MaxSupportedVersion(string format) => format switch
    {
        LegacyName => LegacyVersion,
        ProjectName => ProjectVersion,
        _ => null,
    };

    // Entry names inside the archive. The values are the same on the 1.0
    // side: the two products share this file format.
    public const string VersionEntry = "Version.json";
    /// <summary>
    /// These entry names are shared with the 1.0 product, so renaming one breaks reading packages
    /// in both directions.
    /// </summary>
    public const string ProjectEntry = "Project.json";
    public const string CommentsEntry = "Comments.json";
    public const string ViewsEntry = "Views.json";
    public const string PipingEntry = "Piping.json";

    /// <summary>The weighing log file's name INSIDE the archive.</summary>
    public const string WeightsEntry = "Weights.json";
    /// <summary>
    /// Folder prefixes end with "/" because they are concatenated directly onto file names to form
    /// entry names.
    /// </summary>
    public const string SheetsFolder = "Sheets/";
    public const string IfcFolder = "IFCs/";

    /// <summary>
    /// Camel-case names with indentation; a reader must use the same policy, or property names such
    /// as "appVersion" will not bind.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The entry name for a file inside the archive. An IFC keeps its
    /// original file name under <see cref="IfcFolder"/>; any other name is
    /// returned as it is.
    /// </summary>
    public static string EntryNameFor(string fileName) =>
        fileName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)
            ? IfcFolder + fileName
            : fileName;
}

/// <summary>What the Version.json entry of a project says.</summary>
/// <param name="Format">Which format this is. <see cref="PackageFormat.LegacyName"/> or
/// <see cref="PackageFormat.ProjectName"/>.</param>
/// <param name="Version">The version within that format.</param>
public sealed record PackageManifest(
    string Format,
    int Version,
    string AppVersion,
    string Created)
{
    /// <summary>True when this is a project the 1.0 product wrote.</summary>
    [JsonIgnore]
    public bool IsLegacy => Format == PackageFormat.LegacyName;
}

/// <summary>
/// The Project.json entry: the name the application knows this project by,
/// and when it was created and last modified. This is what puts a name in
/// the project list.
/// </summary>
public sealed record ProjectInfo(string Name, string Created, string Modified);

/// <summary>
/// A project that cannot be read, said plainly. An IOException, so the
/// code that already catches "cannot open this file" catches this too, and
/// the message is the whole story.
/// </summary>
public sealed class PackageFormatException : IOException
{
    /// <summary>
    /// The message is the only detail the exception carries, so it should name the file and what is
    /// wrong with it.
    /// </summary>
    public PackageFormatException(string message) : base(message) { }
}
