/*
 * Hosts an MCP server over stdin and stdout, registers the tool types found in this assembly, and
 * runs until the host stops.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

var builder = Host.CreateApplicationBuilder(args);

// Configure all logs to go to stderr
builder.Logging.AddConsole(consoleLogOptions =>
{
	// A Trace threshold sends every level to stderr, leaving stdout to protocol messages.
	consoleLogOptions.LogToStandardErrorThreshold = LogLevel.Trace;
});

builder.Services
	.AddMcpServer()
	.WithStdioServerTransport()
	.WithToolsFromAssembly();

await builder.Build().RunAsync();
