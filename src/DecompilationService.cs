/*
 * Exposes one MCP tool that opens a .NET assembly in a package library folder and returns the C#
 * source rebuilt for one named type. The method checks its three inputs, then the folder and the
 * file. It opens the assembly's metadata and builds a type system with a resolver for referenced
 * assemblies. It confirms the type exists, then renders that type as text. Each outcome, thrown
 * exceptions included, is returned as an ObjectDefinitionResponse; Success tells which text field
 * is filled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.ComponentModel;
using ModelContextProtocol.Server;
using ILDecompilerMCP;

[McpServerToolType]
public class DecompilationService
{
    [McpServerTool, Description("Decompiles an object definition from a NuGet package, given the package's library directory and DLL name.")]
    public ObjectDefinitionResponse DecompileObjectDefinition(
        [Description("The full path to the specific framework version library directory within the NuGet package (e.g., path/to/packageId/version/lib/net6.0/).")] string packageLibDirectory,
        [Description("The name of the DLL file to decompile within the packageLibDirectory (e.g., \"Newtonsoft.Json.dll\").")] string dllName,
        [Description("The fully qualified name of the type to decompile (e.g., \"MyNamespace.MyClass\").")] string fullTypeName)
    {
        // Whitespace-only values count as missing, so an argument of "  " fails here before any
        // file is touched.
        if (string.IsNullOrWhiteSpace(packageLibDirectory) || string.IsNullOrWhiteSpace(dllName) || string.IsNullOrWhiteSpace(fullTypeName))
        {
            return new ObjectDefinitionResponse { Success = false, ErrorMessage = "Invalid request parameters. packageLibDirectory, dllName, and fullTypeName are required." };
        }

        try
        {
            if (!System.IO.Directory.Exists(packageLibDirectory))
            {
                 return new ObjectDefinitionResponse { Success = false, ErrorMessage = $"Provided package library directory does not exist: {packageLibDirectory}" };
            }
            // Path.Combine drops the directory when dllName is itself rooted, so an absolute
            // dllName is checked at its own path.
            var dllPath = Path.Combine(packageLibDirectory, dllName);
            if (!File.Exists(dllPath))
            {
                return new ObjectDefinitionResponse { Success = false, ErrorMessage = $"DLL '{dllName}' not found in directory '{packageLibDirectory}'." };
            }

            using var peFile = new PEFile(dllPath, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections);

            // With throwOnError false, referenced assemblies that cannot be found do not abort the
            // call; the detected target framework guides where references are looked for.
            var resolver = new UniversalAssemblyResolver(dllPath, throwOnError: false, peFile.DetectTargetFrameworkId());
            var typeSystem = new DecompilerTypeSystem(peFile, resolver);

            var foundType = typeSystem.FindType(new FullTypeName(fullTypeName));
            // Requiring a definition means the name must resolve to a type with a definition, not
            // merely produce a non-null result from FindType.
            if (foundType?.GetDefinition() == null)
            {
                return new ObjectDefinitionResponse { Success = false, ErrorMessage = $"Type '{fullTypeName}' not found in '{dllPath}'." };
            }


            DecompilerSettings settings = new DecompilerSettings(LanguageVersion.Latest);

            var decompiler = new CSharpDecompiler(typeSystem, settings);
            var decompilationResultText = decompiler.DecompileTypeAsString(new FullTypeName(fullTypeName));

            return new ObjectDefinitionResponse { Success = true, ObjectDefinition = decompilationResultText };
        }
        catch (Exception ex)
        {
            // Logged to stderr because stdout carries the stdio transport; the caller also
            // receives the full exception text, stack trace included.
            Console.Error.WriteLine($"An error occurred during decompilation: {ex.ToString()}");

            return new ObjectDefinitionResponse { Success = false, ErrorMessage = $"An error occurred during decompilation: {ex.ToString()}" };
        }
    }
}
