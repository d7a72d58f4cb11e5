/*
 * Registers a static MCP tool that puts both input strings into one formatted message, returned in
 * ObjectDefinition with Success always true.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using ILDecompilerMCP;

[McpServerToolType]
public sealed class EchoTool
{
    [McpServerTool]
    [Description("Echoes back two messages provided as input.")]
    public static ObjectDefinitionResponse Echo(
        [Description("The first message string.")] string message1,
        [Description("The second message string.")] string message2)
    {
        return new ObjectDefinitionResponse { Success = true, ObjectDefinition = $"Echoing: Message1='{message1}', Message2='{message2}'" };
    }
}
