using System.IO;
using System.Text.Json;
using SmartCodeDesigner.Models;

namespace SmartCodeDesigner.Services;

/// <summary>
/// Project files (.smartcode) are the designer document as indented JSON. The models carry the
/// attributes: JsonInclude keeps each block's Id, JsonIgnore leaves out what is derived.
/// </summary>
public static class DocumentService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Save(string path, DesignerDocument document) =>
        File.WriteAllText(path, JsonSerializer.Serialize(document, Options));

    public static DesignerDocument Load(string path) =>
        JsonSerializer.Deserialize<DesignerDocument>(File.ReadAllText(path), Options)!;
}
