namespace PRIDENEX;

using System.IO;

/// <summary>
/// One tensor staged for serialization into an HModel. <see cref="Write"/> streams the tensor's bytes into
/// the supplied output — taking a callback rather than a byte array lets large weights move through
/// the pipeline without materializing.
/// </summary>
public sealed record HTensor(string Name, string Type, int[] Shape, long Bytes, Action<Stream> Write);
