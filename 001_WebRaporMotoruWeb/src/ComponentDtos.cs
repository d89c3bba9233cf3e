namespace WebRaporMotoru.Web;

// ---------------------------------------------------------------------------
// Component vocabulary DTOs
//
// A component is a named, versioned parameter set with a working draft and
// a list of published versions.
// ---------------------------------------------------------------------------

/// <summary>One published version of a component.</summary>
internal sealed record ComponentVersion(
    int Number,
    string Note,
    string Digest,
    string Actor,
    DateTimeOffset PublishedAt,
    ComponentPacket Packet);

/// <summary>A working draft of one component.</summary>
internal sealed record ComponentDraft(
    string Name,
    string Category,
    string Description,
    ComponentPacket Packet);

/// <summary>Grid row with the active and latest version markers.</summary>
internal sealed record ComponentSummary(
    Guid Id,
    string Name,
    string Category,
    string Description,
    int? ActiveVersion,
    int LatestVersion,
    bool Archived,
    string DraftRevision);

/// <summary>Full working document of one component.</summary>
internal sealed record ComponentEntry(
    ComponentSummary Entry,
    ComponentVersion[] Versions,
    ComponentDraft Draft);

/// <summary>Save the draft against the expected draft revision.</summary>
internal sealed record ComponentSave(ComponentDraft Draft, string ExpectedRevision);

/// <summary>Publish a new version from the current draft, with a note.</summary>
internal sealed record ComponentPublish(string ExpectedRevision, int ExpectedLatest, string Note);
