namespace LegalRedaction;

// What happens within an approved redaction.
public enum Treatment { Full, LastFour, BirthYear, Initials }

/// <summary>
/// The user's choice on a detected item.
/// </summary>
public enum Decision { Pending, Approved, Dismissed }
