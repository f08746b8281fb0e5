// Stand-in for Valheim's ZDOID: the id of one networked object record, its creator's session and a counter.
using System;

public partial struct ZDOID : IEquatable<ZDOID>
{
    /// <summary>The id of no record.</summary>
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    /// <summary>The session that made the record.</summary>
    public long UserID { get; }

    /// <summary>The record's number within that session.</summary>
    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;

    public override string ToString() => UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
