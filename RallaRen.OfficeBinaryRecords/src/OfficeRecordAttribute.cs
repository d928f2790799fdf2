using System;

namespace RallaRen.OfficeBinaryRecords
{
    /// <summary>
    /// Names the record types (the recType of the record header) that a Record class reads.
    /// OfficeRecordManager finds the classes by this attribute, in this assembly and in the
    /// loaded assemblies that reference it (the presentation records, for instance).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class OfficeRecordAttribute : Attribute
    {
        public OfficeRecordAttribute(params ushort[] typeCodes)
        {
            TypeCodes = typeCodes;
        }

        public ushort[] TypeCodes { get; private set; }
    }
}
