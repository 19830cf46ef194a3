/// <summary>
/// One library entry, the shape of an entry in library.json.
/// </summary>
internal sealed class GameInfo
{
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string Summary { get; set; }
    public string Category { get; set; }
    public string Version { get; set; }
    public string Updated { get; set; }
    public string Notes { get; set; }
    public string Author { get; set; }
    public string Page { get; set; }
    /// <summary>
    /// "CT", "EXE" or "ZIP"; the tests expect GameDisplay.IsScript to treat "ct" in any letter case
    /// as a script.
    /// </summary>
    public string ResourceKind { get; set; }
    public string SourceId { get; set; }
    /// <summary>
    /// CheckUpdates stamps this as "yyyy-MM-dd HH:mm" on each game it checked. Games it skips keep
    /// null.
    /// </summary>
    public string LastChecked { get; set; }
    public string SnapshotDate { get; set; }
    public string PopularityEvidence { get; set; }
    public string CatalogTag { get; set; }
    /// <summary>
    /// Stored as "yyyy-MM-dd". When Install replaces an entry it keeps that entry's date, and it
    /// stamps today only on a new entry.
    /// </summary>
    public string AddedDate { get; set; }
    public string Signature { get; set; }
    public string CompanyName { get; set; }
    public string Sha256 { get; set; }
    /// <summary>
    /// A path under the library root, such as Trainers\Foo_Bar\bin\Foo.exe. Load refuses an entry
    /// without one.
    /// </summary>
    public string RelativeExe { get; set; }
    public string RelativeImage { get; set; }
    public bool RecentYear { get; set; }
    public bool RequiresExtraComponent { get; set; }
    public long Downloads { get; set; }
    public int Options { get; set; }
}
