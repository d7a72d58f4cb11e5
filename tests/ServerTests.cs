using System.Collections.Concurrent;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace ILDecompilerMCP.Tests;

/// <summary>
/// Starts the built server as a child process, as an MCP client does, and shares it across the tests.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
	public McpClient Client { get; private set; } = null!;
	/// <summary>
	/// The transport fills this from its stderr callback, so lines can arrive while a test is
	/// reading. That is why the queue is concurrent and why tests poll it.
	/// </summary>
	public ConcurrentQueue<string> StandardErrorLines { get; } = new();

	/// <summary>
	/// Runs the server DLL that sits beside the test assembly. The client must be connected before
	/// any test uses it.
	/// </summary>
	public async Task InitializeAsync() => Client = await McpClient.CreateAsync(new StdioClientTransport(new()
	{
		Name = "ILDecompilerMCP",
		Command = "dotnet",
		Arguments = [Path.Combine(AppContext.BaseDirectory, "ILDecompilerMCP.dll")],
		StandardErrorLines = StandardErrorLines.Enqueue,
	}));

	public async Task DisposeAsync() => await Client.DisposeAsync();
}

public class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
	/// <summary>
	/// Requires exactly one text block in the result, or the assertion fails. The text is read as
	/// web-style JSON with camelCase names.
	/// </summary>
	async Task<ObjectDefinitionResponse> Call(string tool, Dictionary<string, object?> arguments)
	{
		var result = await server.Client.CallToolAsync(tool, arguments);
		var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
		return JsonSerializer.Deserialize<ObjectDefinitionResponse>(text, JsonSerializerOptions.Web)!;
	}

	[Fact]
	public async Task ServesBothToolsAndEchoesMessages()
	{
		var tools = await server.Client.ListToolsAsync();
		// Order() sorts the names, so the check holds whatever order the server lists its tools
		// in.
		Assert.Equal(["decompile_object_definition", "echo"], tools.Select(t => t.Name).Order());

		var echoed = await Call("echo", new() { ["message1"] = "first", ["message2"] = "second" });
		Assert.True(echoed.Success);
		Assert.Equal("Echoing: Message1='first', Message2='second'", echoed.ObjectDefinition);

		// Logs reach stderr, so stdout stays the protocol's alone.
		Assert.True(SpinWait.SpinUntil(() => server.StandardErrorLines.Any(l => l.Contains("Application started")), 10_000));
	}

	[Fact]
	public async Task DecompilesTypeFromDll()
	{
		var response = await Call("decompile_object_definition", new()
		{
			["packageLibDirectory"] = AppContext.BaseDirectory,
			["dllName"] = "ILDecompilerMCP.dll",
			["fullTypeName"] = "ILDecompilerMCP.ObjectDefinitionResponse",
		});
		Assert.True(response.Success, response.ErrorMessage);
		Assert.Contains("public class ObjectDefinitionResponse", response.ObjectDefinition);
		Assert.Contains("public bool Success { get; set; }", response.ObjectDefinition);
		Assert.Contains("public string? ObjectDefinition { get; set; }", response.ObjectDefinition);
		Assert.Contains("public string? ErrorMessage { get; set; }", response.ObjectDefinition);
	}
}

public class DecompilationServiceTests
{
	[Fact]
	public void FailuresComeBackAsResponses()
	{
		var dir = AppContext.BaseDirectory;
		var service = new DecompilationService();
		void Fails(string expected, string directory, string dll, string type)
		{
			var response = service.DecompileObjectDefinition(directory, dll, type);
			Assert.False(response.Success);
			Assert.Null(response.ObjectDefinition);
			Assert.Contains(expected, response.ErrorMessage);
		}

		// The DLL name is only whitespace, so the call is rejected as missing a required argument.
		Fails("are required", dir, " ", "ILDecompilerMCP.ObjectDefinitionResponse");
		Fails("directory does not exist", Path.Combine(dir, "missing"), "ILDecompilerMCP.dll", "A.B");
		Fails("DLL 'Missing.dll' not found", dir, "Missing.dll", "A.B");
		Fails("Type 'ILDecompilerMCP.Missing' not found", dir, "ILDecompilerMCP.dll", "ILDecompilerMCP.Missing");

		var notPe = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText(Path.Combine(notPe, "NotPe.dll"), "not a PE image");
		Fails("An error occurred during decompilation", notPe, "NotPe.dll", "A.B");
		Directory.Delete(notPe, true);
	}
}
