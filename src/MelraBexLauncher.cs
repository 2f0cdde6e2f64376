/*
 * Checks that the client executable exists in an "app" folder beside the launcher, that the dotnet
 * host lists a .NET Desktop Runtime 7.x, and that a WebView2 runtime is found in the registry or
 * under Program Files. If all three pass, it starts the client through the shell. Each failed step
 * ends the run with its own exit code: 2 for a missing client, 3 and 4 for missing runtimes after
 * offering a download page, 5 when the start throws, and 0 on success. The checks run in that
 * order, so only the first missing prerequisite is reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class MelraBexLauncher
{
    private const string DotNetUrl = "https://dotnet.microsoft.com/zh-cn/download/dotnet/thank-you/runtime-desktop-7.0.20-windows-x64-installer";
    private const string WebView2Url = "https://developer.microsoft.com/microsoft-edge/webview2/";

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // BaseDirectory is the launcher's own folder rather than the current directory, so
        // starting it from a shortcut elsewhere still finds the client.
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var appExe = Path.Combine(root, "app", "Say2Do.exe");

        if (!File.Exists(appExe))
        {
            ShowError("客户端文件不完整，请重新解压后再启动。");
            return 2;
        }

        if (!HasWindowsDesktopRuntime7())
        {
            OfferDownload("当前电脑缺少 .NET Desktop Runtime 7，Say2Do 需要它来运行客户端。", DotNetUrl);
            return 3;
        }

        if (!HasWebView2Runtime())
        {
            OfferDownload("当前电脑缺少 WebView2 Runtime，Say2Do 需要它来显示客户端界面。", WebView2Url);
            return 4;
        }

        try
        {
            // The working directory is set to the client's folder so relative paths it uses
            // resolve there, and the launcher returns right after starting it without waiting for
            // it.
            Process.Start(new ProcessStartInfo
            {
                FileName = appExe,
                WorkingDirectory = Path.GetDirectoryName(appExe),
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception exception)
        {
            ShowError("Say2Do 客户端启动失败：\n\n" + exception.Message);
            return 5;
        }
    }

    /// <summary>
    /// Returns true only when some output line starts with "Microsoft.WindowsDesktop.App 7.". A
    /// missing dotnet host makes Process.Start throw, and the catch turns that into false.
    /// </summary>
    private static bool HasWindowsDesktopRuntime7()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-runtimes",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return false;
                }

                // Output is read to the end before waiting, so the child cannot stall on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(3000);
                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return lines.Any(line => line.StartsWith("Microsoft.WindowsDesktop.App 7.", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch
        {
            return false;
        }
    }

    private static bool HasWebView2Runtime()
    {
        const string clientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        var registryPaths = new[]
        {
            Tuple.Create(Registry.CurrentUser, @"Software\Microsoft\EdgeUpdate\Clients\" + clientId),
            Tuple.Create(Registry.LocalMachine, @"Software\Microsoft\EdgeUpdate\Clients\" + clientId),
            Tuple.Create(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + clientId)
        };

        // A location counts only if its key has a non-blank string "pv" value. An exception while
        // opening a key is swallowed so the next location is still tried.
        foreach (var item in registryPaths)
        {
            try
            {
                using (var key = item.Item1.OpenSubKey(item.Item2))
                {
                    var version = key == null ? null : key.GetValue("pv") as string;
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
        }

        // When no registry location matches, an existing EdgeWebView Application folder under
        // either Program Files directory is enough to report the runtime as present.
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Directory.Exists(Path.Combine(programFilesX86, "Microsoft", "EdgeWebView", "Application")) ||
               Directory.Exists(Path.Combine(programFiles, "Microsoft", "EdgeWebView", "Application"));
    }

    private static void OfferDownload(string message, string url)
    {
        var result = MessageBox.Show(
            message + "\n\n是否现在打开官方下载页面？\n" + url,
            "Say2Do",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);

        // Any answer other than Yes just closes the dialog, and the caller still returns its error
        // code either way.
        if (result == DialogResult.Yes)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "Say2Do", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
