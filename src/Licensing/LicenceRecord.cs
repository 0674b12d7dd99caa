/*
 * Holds one decoded licence as five mutable fields: kind, product id, issue date, optional expiry
 * date and update cut-off. LicenceCodec.DecodePayload builds it from a verified key, EncodePayload
 * writes it back through the getters, and Licence.EvaluateStatus reads it to choose a status.
 * Equality, hashing, ToString, Clone and Deconstruct all cover the same five fields, so two
 * records are equal only when every value matches. Because the setters change a record in place,
 * one held in a hash set or used as a dictionary key must not be changed afterwards.
 */
namespace Licensing;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal sealed class LicenceRecord : IEquatable<LicenceRecord>
{
    private Mode kind;
    private uint productId;
    /// <summary>
    /// Falls back to 2000-01-01 when the key leaves the issue date at zero; EvaluateStatus treats a
    /// trial as invalid before this date minus one day.
    /// </summary>
    private DateOnly releaseDate;
    /// <summary>
    /// Null means the key carried no expiry date; DecodePayload rejects a Primary (trial) record
    /// without one.
    /// </summary>
    private DateOnly? expiryDate;
    /// <summary>
    /// Also 2000-01-01 when unset, so such a perpetual licence needs an update for any later build.
    /// </summary>
    private DateOnly updatesUntil;

    public LicenceRecord(Mode kind, uint productId, DateOnly releaseDate, DateOnly? expiryDate, DateOnly updatesUntil)
    {
        this.kind = kind;
        this.productId = productId;
        this.releaseDate = releaseDate;
        this.expiryDate = expiryDate;
        this.updatesUntil = updatesUntil;
    }

    /// <summary>
    /// The class is sealed, so this is always typeof(LicenceRecord); it is still compared in Equals
    /// and mixed into the hash.
    /// </summary>
    private Type EqualityContract => typeof(LicenceRecord);

    public Mode GetKind()
    {
        return kind;
    }

    public void SetKind(Mode value)
    {
        kind = value;
    }

    public uint GetProductId()
    {
        return productId;
    }

    public void SetProductId(uint value)
    {
        productId = value;
    }

    public DateOnly GetReleaseDate()
    {
        return releaseDate;
    }

    public void SetReleaseDate(DateOnly value)
    {
        releaseDate = value;
    }

    public DateOnly? GetExpiryDate()
    {
        return expiryDate;
    }

    public void SetExpiryDate(DateOnly? value)
    {
        expiryDate = value;
    }

    public DateOnly GetUpdatesUntil()
    {
        return updatesUntil;
    }

    public void SetUpdatesUntil(DateOnly value)
    {
        updatesUntil = value;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("LicenceRecord");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Variant = ");
        builder.Append(GetKind());
        builder.Append(", SerialPrefix = ");
        builder.Append(GetProductId());
        builder.Append(", Issued = ");
        builder.Append(GetReleaseDate());
        builder.Append(", Until = ");
        // A null expiry appends nothing, giving "Until = ,"; dates here use the current culture,
        // not FormatDate's yyyy-MM-dd.
        builder.Append(GetExpiryDate());
        builder.Append(", UpdateUntil = ");
        builder.Append(GetUpdatesUntil());
        return true;
    }

    public static bool operator !=(LicenceRecord? left, LicenceRecord? right)
    {
        return !(left == right);
    }

    public static bool operator ==(LicenceRecord? left, LicenceRecord? right)
    {
        // The reference check covers both operands null; otherwise a non-null left operand decides
        // through Equals.
        return (object?)left == right || (object?)left != null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Hashes the same fields Equals compares, so equal records always hash alike.
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<Mode>.Default.GetHashCode(kind)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(productId)) * -1521134295 + EqualityComparer<DateOnly>.Default.GetHashCode(releaseDate)) * -1521134295 + EqualityComparer<DateOnly?>.Default.GetHashCode(expiryDate)) * -1521134295 + EqualityComparer<DateOnly>.Default.GetHashCode(updatesUntil);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as LicenceRecord);
    }

    public bool Equals(LicenceRecord? other)
    {
        return (object)this == other || (object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<Mode>.Default.Equals(kind, other.kind) && EqualityComparer<uint>.Default.Equals(productId, other.productId) && EqualityComparer<DateOnly>.Default.Equals(releaseDate, other.releaseDate) && EqualityComparer<DateOnly?>.Default.Equals(expiryDate, other.expiryDate) && EqualityComparer<DateOnly>.Default.Equals(updatesUntil, other.updatesUntil);
    }

    /// <summary>
    /// Every field is a value type, so changing the copy leaves the original untouched.
    /// </summary>
    public LicenceRecord Clone()
    {
        return new LicenceRecord(this);
    }

    private LicenceRecord(LicenceRecord original)
    {
        kind = original.kind;
        productId = original.productId;
        releaseDate = original.releaseDate;
        expiryDate = original.expiryDate;
        updatesUntil = original.updatesUntil;
    }

    public void Deconstruct(out Mode kind, out uint productId, out DateOnly releaseDate, out DateOnly? expiryDate, out DateOnly updatesUntil)
    {
        kind = GetKind();
        productId = GetProductId();
        releaseDate = GetReleaseDate();
        expiryDate = GetExpiryDate();
        updatesUntil = GetUpdatesUntil();
    }
}
