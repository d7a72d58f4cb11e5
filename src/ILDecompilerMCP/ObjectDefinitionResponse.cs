/*
 * Tool result: Success tells whether ObjectDefinition or ErrorMessage holds the text.
 */
namespace ILDecompilerMCP;

public class ObjectDefinitionResponse
{
    public bool Success { get; set; }
    public string? ObjectDefinition { get; set; }
    public string? ErrorMessage { get; set; }
}
