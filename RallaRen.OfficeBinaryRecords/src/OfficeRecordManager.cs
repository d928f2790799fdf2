/*
 * Turns a stream of Office drawing records into a tree of Record objects. ParseRecord reads the
 * 8-byte header and creates the class registered for the record type. It then either reads the
 * children recursively or keeps the body as bytes, and calls the record's Parse last.
 * ParseChildren runs the same reading over a body already held in memory. The map from type code
 * to class is rebuilt by reflection, under one lock, whenever the number of loaded assemblies
 * changes, so record classes in assemblies loaded later are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// Reads records ([MS-ODRAW] 2.2.1 record header) and creates the class registered for each
    /// record type with the OfficeRecord attribute.
    /// </summary>
    public static class OfficeRecordManager
    {
        /// <summary>
        /// The header is two bytes of version and instance, two bytes of type and four bytes of
        /// body length.
        /// </summary>
        private const int HeaderSize = 8;
        private static readonly object s_lock = new object();
        private static Dictionary<ushort, Type> s_types = new Dictionary<ushort, Type>();
        /// <summary>
        /// This is the assembly count when s_types was last built; any other count causes a
        /// rebuild.
        /// </summary>
        private static int s_assemblyCount;

        /// <summary>
        /// Reads the record at the reader's position with all its children, leaving the reader
        /// after it. Returns null when no whole header is left in the stream.
        /// </summary>
        public static Record ParseRecord(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            // Fewer than 8 bytes left means there is no record, and returning null ends the loop
            // in ParseChildren.
            if (stream.Position + HeaderSize > stream.Length)
                return null;

            ushort versionAndInstance = reader.ReadUInt16();
            ushort type = reader.ReadUInt16();
            uint length = reader.ReadUInt32();
            // The end is clamped to the stream, so a header claiming 100 bytes with 40 left reads
            // only those 40.
            long end = Math.Min(stream.Position + length, stream.Length);

            Record record = CreateRecord(type);
            record.RecordType = type;
            record.Version = (byte)(versionAndInstance & 0x000F);
            // The low 4 bits are the version and the high 12 bits are the instance: the word
            // 0x001F gives version 0xF and instance 1.
            record.Instance = (ushort)(versionAndInstance >> 4);

            // Version 0xF marks a container. A class that sets KeepsBody, such as
            // ClientDataRecord, keeps even a container's body as bytes.
            if (record.Version == 0xF && !record.KeepsBody)
            {
                // A child here is never null, because a whole header fits before end, which lies
                // within the stream.
                while (stream.Position + HeaderSize <= end)
                {
                    Record child = ParseRecord(reader);
                    child.Parent = record;
                    record.Children.Add(child);
                }
                // Seeking to the declared end skips trailing bytes shorter than a header, and it
                // also undoes a child that overran the container, so the next sibling starts in
                // its right place.
                stream.Seek(end, SeekOrigin.Begin);
            }
            else
            {
                record.Bytes = reader.ReadBytes((int)(end - stream.Position));
            }
            // Parse runs after Children or Bytes is filled, so a subclass reads whichever one
            // applies.
            record.Parse();
            return record;
        }

        /// <summary>
        /// Reads the records of a body one after the other, as children of parent.
        /// </summary>
        internal static void ParseChildren(Record parent, byte[] body, int offset)
        {
            // Clearing first means that repeated calls, such as ExtractChildren called twice,
            // replace the children instead of duplicating them.
            parent.Children.Clear();
            BinaryReader reader = new BinaryReader(new MemoryStream(body, offset, body.Length - offset));
            Record child;
            while ((child = ParseRecord(reader)) != null)
            {
                child.Parent = parent;
                parent.Children.Add(child);
            }
        }

        private static Record CreateRecord(ushort type)
        {
            Type recordType;
            lock (s_lock)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Assemblies can only be added to an app domain, so a changed count signals new
                // assemblies that may hold record classes.
                if (assemblies.Length != s_assemblyCount)
                {
                    s_types = FindRecordTypes(assemblies);
                    s_assemblyCount = assemblies.Length;
                }
                s_types.TryGetValue(type, out recordType);
            }
            // An unregistered type gets a plain Record. The true flag lets Activator use a
            // non-public parameterless constructor.
            return recordType == null ? new Record() : (Record)Activator.CreateInstance(recordType, true);
        }

        private static Dictionary<ushort, Type> FindRecordTypes(Assembly[] assemblies)
        {
            Assembly own = typeof(Record).Assembly;
            Dictionary<ushort, Type> result = new Dictionary<ushort, Type>();
            foreach (Assembly assembly in assemblies)
            {
                // Dynamic assemblies are skipped, along with any that don't reference this one by
                // name, since a class deriving from Record needs that reference.
                if (assembly.IsDynamic || assembly != own && Array.Find(assembly.GetReferencedAssemblies(), a => a.Name == own.GetName().Name) == null)
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Types whose dependencies are missing cannot be records read here.
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    // After a ReflectionTypeLoadException, e.Types holds null for each type that
                    // failed to load.
                    if (type == null)
                        continue;
                    OfficeRecordAttribute attribute = (OfficeRecordAttribute)Attribute.GetCustomAttribute(type, typeof(OfficeRecordAttribute));
                    // The attribute is not inherited, so only classes that carry it directly
                    // count. A later class claiming the same code overwrites an earlier one.
                    if (attribute != null && typeof(Record).IsAssignableFrom(type))
                        foreach (ushort code in attribute.TypeCodes)
                            result[code] = type;
                }
            }
            return result;
        }
    }
}
