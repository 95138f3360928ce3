/*
 * Classifies archive entries as directories, plain binary files or resource files.
 */
using System.Text.Json;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf;

public enum RpfEntryKind
{
    Directory,
    BinaryFile,
    ResourceFile,
}
