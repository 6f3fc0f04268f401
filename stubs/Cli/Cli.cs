// Stand-in for the command-line tool's project building types (solution names, file entries,
// renaming), its command runner, its library installer and its developer key result.
using System.Diagnostics;
using System.Text;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectBuilding
{
    /// <summary>"Acme.BookStore" has the company "Acme" and the project "BookStore"; "BookStore" has no company.</summary>
    public class SolutionName
    {
        public string FullName { get; }

        public string? CompanyName { get; }

        public string ProjectName { get; }

        private SolutionName(string fullName, string? companyName, string projectName)
        {
            FullName = fullName;
            CompanyName = companyName;
            ProjectName = projectName;
        }

        public static SolutionName Parse(string fullName)
        {
            var lastDot = fullName.LastIndexOf('.');
            return lastDot < 0
                ? new SolutionName(fullName, null, fullName)
                : new SolutionName(fullName, fullName[..lastDot], fullName[(lastDot + 1)..]);
        }
    }
}

namespace Volo.Abp.Cli.ProjectBuilding.Files
{
    /// <summary>A file of a solution being built: its path relative to the output folder and its bytes.</summary>
    public class FileEntry(string name, byte[] bytes, bool isBinary = false)
    {
        public string Name { get; private set; } = name;

        public byte[] Bytes { get; private set; } = bytes;

        public bool IsBinary { get; } = isBinary;

        public string Content => Encoding.UTF8.GetString(Bytes);

        public void SetName(string name) => Name = name;

        public void SetContent(string content) => Bytes = Encoding.UTF8.GetBytes(content);
    }
}

namespace Volo.Abp.Cli.ProjectBuilding.Building.Steps
{
    public static class RenameHelper
    {
        /// <summary>Replaces <paramref name="placeholder"/> with <paramref name="name"/> in every file's path and in the text of every non-binary file.</summary>
        public static void RenameAll(List<FileEntry> entries, string placeholder, string name)
        {
            foreach (var entry in entries)
            {
                entry.SetName(entry.Name.Replace(placeholder, name));
                if (!entry.IsBinary && entry.Content.Contains(placeholder))
                {
                    entry.SetContent(entry.Content.Replace(placeholder, name));
                }
            }
        }
    }
}

namespace Volo.Abp.Cli.Utils
{
    public interface ICmdHelper
    {
        string RunCmd(string command, string workingDirectory);

        string RunCmd(string command, out int exitCode, string workingDirectory);
    }

    /// <summary>Runs a command line in the machine's shell in the given folder and prints its output.</summary>
    public class CmdHelper : ICmdHelper, ITransientDependency
    {
        public string RunCmd(string command, string workingDirectory) => RunCmd(command, out _, workingDirectory);

        public string RunCmd(string command, out int exitCode, string workingDirectory)
        {
            var windows = OperatingSystem.IsWindows();
            var startInfo = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add(windows ? "/c" : "-c");
            startInfo.ArgumentList.Add(command);

            Console.WriteLine($"> {command} (in {workingDirectory})");
            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            exitCode = process.ExitCode;
            Console.Write(output);
            return output;
        }
    }
}

namespace Volo.Abp.Cli.LIbs
{
    public interface IInstallLibsService
    {
        Task InstallLibsAsync(string directory);
    }

    /// <summary>Runs "npm install" in each folder under <c>directory</c> that has a package.json (node_modules left out); a non-zero exit is thrown.</summary>
    public class InstallLibsService(ICmdHelper cmdHelper) : IInstallLibsService, ITransientDependency
    {
        public async Task InstallLibsAsync(string directory)
        {
            foreach (var packageJson in Directory.GetFiles(directory, "package.json", SearchOption.AllDirectories)
                         .Where(p => !p.Contains("node_modules")))
            {
                await Studio.Services.CommandRunner.RunAsync(cmdHelper, "npm install", Path.GetDirectoryName(packageJson)!);
            }
        }
    }
}

namespace Volo.Abp.Cli.Licensing
{
    public class DeveloperApiKeyResult
    {
        public string? ApiKey { get; set; }

        public string? LicenseCode { get; set; }
    }
}
