using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// EVTB dump (ST 1.8.2 6.3.2.a/b): HEADER(16) then count x 16 byte records,
/// little endian, floats as IEEE bit patterns.
/// </summary>
public sealed class EvtbCore
{
   /// <summary>
   /// The event list is stored as given, not copied.
   /// </summary>
   public EvtbCore(
      byte coreId,
      byte version,
      ushort capacity,
      float durationSec,
      List<EvtbEvent> events)
   {
      this.CoreId = coreId;
      this.Version = version;
      this.Capacity = capacity;
      this.DurationSec = durationSec;
      this.Events = events;
   }

   public byte CoreId { get; }

   public byte Version { get; }

   /// <summary>
   /// In files written by EventBufferExtractor, this is the event capacity of the core's largest
   /// buffer.
   /// </summary>
   public ushort Capacity { get; }

   /// <summary>Buffer recording window in seconds. Its end is the dump time.</summary>
   public float DurationSec { get; }

   public List<EvtbEvent> Events { get; }
}

public static class EvtbFile
{
   /// <summary>
   /// 8 (timestamp) + 1 (task) + 1 (transition) + 2 (buf) + 4 (extra).
   /// </summary>
   public const int RecordSize = 16;

   private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("EVTB");

   /// <summary>
   /// True if the file starts with the EVTB magic. Cheap probe used during
   /// detection so that .dat files holding anything else are skipped quietly
   /// instead of counting as import errors.
   /// </summary>
   public static bool HasMagic(string path)
   {
      // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a missing
      // path yields false. Other exceptions propagate.
      try
      {
         using FileStream fileStream = File.OpenRead(path);
         Span<byte> buffer = stackalloc byte[4];
         // A file shorter than four bytes is reported as not EVTB.
         return fileStream.Read(buffer) == 4
                && buffer[0] == (byte)'E'
                && buffer[1] == (byte)'V'
                && buffer[2] == (byte)'T'
                && buffer[3] == (byte)'B';
      }
      catch (IOException)
      {
         return false;
      }
   }

   public static EvtbCore Read(string path)
   {
      using FileStream fileStream = File.OpenRead(path);
      using BinaryReader binaryReader = new BinaryReader(fileStream);
      byte[] magic = binaryReader.ReadBytes(4);
      if (magic.Length != 4 || magic[0] != (byte)'E' || magic[1] != (byte)'V' || magic[2] != (byte)'T' || magic[3] != (byte)'B')
      {
         throw new InvalidDataException(Path.GetFileName(path) + ": bad EVTB magic");
      }

      byte version = binaryReader.ReadByte();
      byte coreId = binaryReader.ReadByte();
      ushort capacity = binaryReader.ReadUInt16();
      uint count = binaryReader.ReadUInt32();
      float durationSec = binaryReader.ReadSingle();
      // The count comes from the header. A file holding fewer records makes BinaryReader throw
      // EndOfStreamException.
      List<EvtbEvent> events = new List<EvtbEvent>((int)count);
      for (uint i = 0u; i < count; i++)
      {
         long ts = binaryReader.ReadInt64();
         byte taskId = binaryReader.ReadByte();
         byte transition = binaryReader.ReadByte();
         ushort buf = binaryReader.ReadUInt16();
         uint extra = binaryReader.ReadUInt32();
         events.Add(new EvtbEvent(ts, taskId, transition, buf, extra));
      }

      return new EvtbCore(coreId, version, capacity, durationSec, events);
   }
}
