/*
 * Finds the sections of a Thunderbolt NVM image held in a byte array. The constructor fixes the
 * digital section's file offset once from a FARB pointer. The other members follow pointers from
 * there: to the ARC parameters and then the PD section, or to the DROM and then the model ID. Only
 * the digital offset is stored, so each property read follows its pointers again.
 */
using System;
using System.Collections.Generic;

namespace Cyralio
{
    public enum Sections
    {
        Digital,
        Pd
    }

    public class SectionInfo
    {
        public uint Offset { get; set; }
    }

    /// <summary>
    /// A Thunderbolt NVM image file. All values are little-endian, and every pointer is relative
    /// to the start of the digital section, which the FARB pointer gives.
    /// </summary>
    public class FileFwInfo
    {
        private const int FARB_POINTER_OFFSET = 0;
        private const int FARB_BACKUP_POINTER_OFFSET = 0x1000;
        private const uint ARC_PARAMS_POINTER_OFFSET = 0x75;
        private const uint PD_POINTER_OFFSET_IN_ARC = 0x10C;
        private const uint DROM_POINTER_OFFSET = 0x10E;
        private const uint MODEL_ID_OFFSET_IN_DROM = 0x12;

        private readonly byte[] _image;
        private readonly uint _digitalOffset;

        public FileFwInfo(byte[] image)
        {
            _image = image;
            // The 24-bit FARB pointer at 0 gives the digital section; when it is erased, the one
            // at 0x1000 does.
            _digitalOffset = ReadFarbPointer(FARB_POINTER_OFFSET);
            // ValidPointer with size 3 rejects 0 and 0xFFFFFF, and the 0 that ReadFarbPointer
            // returns for a short image fails this check too.
            if (!CGlobal.ValidPointer(_digitalOffset, 3))
            {
                _digitalOffset = ReadFarbPointer(FARB_BACKUP_POINTER_OFFSET);
            }
            if (!CGlobal.ValidPointer(_digitalOffset, 3))
            {
                throw new Exception("Invalid FW image file format");
            }
        }

        public ushort ModelId
        {
            get
            {
                uint dromOffset = ReadDigitalUInt32(DROM_POINTER_OFFSET);
                // The DROM pointer is relative to the digital section, so with digital at 0x2000
                // and DROM at 0x300 the model ID is read at 0x2312.
                return BitConverter.ToUInt16(_image, (int)(_digitalOffset + dromOffset + MODEL_ID_OFFSET_IN_DROM));
            }
        }

        public bool IsPDValid
        {
            get
            {
                // A PD pointer of 0 or 0xFFFFFFFF means the image has no PD section.
                return CGlobal.ValidPointer(PdPointer, 4);
            }
        }

        public Dictionary<Sections, SectionInfo> GetSectionInfo()
        {
            var sections = new Dictionary<Sections, SectionInfo>();
            sections[Sections.Digital] = new SectionInfo { Offset = _digitalOffset };
            if (IsPDValid)
            {
                // Turns the relative PD pointer into a file offset: digital 0x2000 plus PD 0x800
                // gives 0x2800. When there is no PD, the Pd key is left out rather than set to
                // null.
                sections[Sections.Pd] = new SectionInfo { Offset = _digitalOffset + PdPointer };
            }
            return sections;
        }

        private uint PdPointer
        {
            get
            {
                uint arcOffset = ReadDigitalUInt32(ARC_PARAMS_POINTER_OFFSET);
                // The ARC parameters pointer and the PD pointer 0x10C into that block are both
                // relative to the start of the digital section.
                return ReadDigitalUInt32(arcOffset + PD_POINTER_OFFSET_IN_ARC);
            }
        }

        private uint ReadFarbPointer(int offset)
        {
            // An image too short to hold the pointer has none.
            if (_image.Length < offset + 3)
            {
                return 0;
            }
            return (uint)(_image[offset] | _image[offset + 1] << 8 | _image[offset + 2] << 16);
        }

        private uint ReadDigitalUInt32(uint offsetInDigital)
        {
            // An offset past the end of the image makes BitConverter throw.
            return BitConverter.ToUInt32(_image, (int)(_digitalOffset + offsetInDigital));
        }
    }
}
