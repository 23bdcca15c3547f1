/*
 * Pairs a stream map sample with the stream map it was taken from, as a record whose printing,
 * hashing and equality also cover that stream. The public constructor copies the base sample, then
 * takes the stream type from the given stream. The hand-written record members each call the base
 * version first, then add SampledStream.
 */
using System.Collections.Generic;
using System.Text;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Result of sampling a stream map.
/// </summary>
public record StreamMapSampleWithStream<TCoordinate> : StreamMapSample
    where TCoordinate : IChunkCoordinate
{
    /// <summary>
    /// The sampled stream map.
    /// </summary>
    public StreamMapBase<TCoordinate> SampledStream;

    /// <summary>
    /// Construct an empty sample with stream.
    /// </summary>
    public StreamMapSampleWithStream()
    {
    }

    /// <summary>
    /// Construct a sample with stream from a base sample and a stream.
    /// </summary>
    public StreamMapSampleWithStream(
        StreamMapSample baseSample,
        StreamMapBase<TCoordinate> sampledStream)
        : base(baseSample)
    {
        // A null stream gives Straight. This runs after the base constructor, so it replaces any
        // stream type that constructor set.
        streamType = sampledStream?.StreamType ?? StreamType.Straight;
        SampledStream = sampledStream;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("StreamMapSampleWithStream");
        builder.Append(" { ");
        // PrintMembers here always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base printed something, which avoids a leading
        // separator.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(SampledStream));
        builder.Append(" = ");
        builder.Append(SampledStream);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        unchecked
        {
            // Unchecked lets the multiply wrap on overflow. A null SampledStream hashes to zero
            // through the default comparer.
            return (base.GetHashCode() * -1521134295) + EqualityComparer<StreamMapBase<TCoordinate>>.Default.GetHashCode(SampledStream);
        }
    }

    /// <inheritdoc/>
    public virtual bool Equals(StreamMapSampleWithStream<TCoordinate> other)
    {
        return ReferenceEquals(this, other)
               || (base.Equals(other)
                   && EqualityComparer<StreamMapBase<TCoordinate>>.Default.Equals(SampledStream, other.SampledStream));
    }

    /// <inheritdoc/>
    protected StreamMapSampleWithStream(StreamMapSampleWithStream<TCoordinate> original)
        : base(original)
    {
        // Used by with-expressions. It copies the reference, so the copy shares the same stream
        // map object.
        SampledStream = original.SampledStream;
    }
}
