/*
 * Builds a throwaway game folder under the temp directory for each test, holding a seeded random
 * ff7_en.exe, small kernel and scene files and LGP archives packed with lgp.exe, and deletes it
 * afterwards. Each test runs Form1 through a subclass while a timer records and closes every
 * message box. The test then compares the game files with the assembly's resources, unpacking
 * archives with unlgp.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VelmeNo.Tests;

// One class, so the installs, which share the current directory and <temp>\velmeno, run one at a time.
public class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own fresh folder.
    /// </summary>
    private readonly string game = Path.Combine(Path.GetTempPath(), "velmeno-tests", Guid.NewGuid().ToString("N"));
    private readonly string lgpTools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lgp_tools");
    /// <summary>
    /// The exe must reach past Vincent's slots: 0x520C94 + 0x40 + 16 * 4 = 0x520D14, below
    /// 0x520E00.
    /// </summary>
    private readonly byte[] exe = new byte[0x520E00];

    public InstallTests()
    {
        // The fixed seed makes the bytes the same on every run, and random content makes any stray
        // write visible in the byte comparison.
        new Random(7).NextBytes(exe);
        Write("ff7_en.exe", exe);
        Write("data/lang-en/kernel/KERNEL.BIN", Encoding.ASCII.GetBytes("old kernel"));
        Write("data/lang-en/battle/scene.bin", Encoding.ASCII.GetBytes("old scene"));
        Pack("data/field/char.lgp", "aaaa.hrc");
        Pack("data/field/flevel.lgp", "md1stin", "md1_1", "md1_2");
        Pack("data/menu/menu_us.lgp", "btl_win.tex");
    }

    public void Dispose() => Directory.Delete(game, true);

    [Fact]
    public void InstallReplacesFilesFillsArchivesAndEditsExe()
    {
        var form = Install(game, 1);

        Assert.Equal(new[] { "Install successful!" }, form.Messages);
        Assert.Equal(Resource("KERNEL"), File.ReadAllBytes(Path.Combine(game, "data/lang-en/kernel/KERNEL.BIN")));
        Assert.Equal(Resource("scene"), File.ReadAllBytes(Path.Combine(game, "data/lang-en/battle/scene.bin")));
        var charLgp = Unpack("data/field/char.lgp");
        // Keys come out in ordinal order, so the archive must keep its old file and gain the new
        // one.
        Assert.Equal(new[] { "aaaa.hrc", "zaib.a" }, charLgp.Keys);
        Assert.Equal(Resource("ZAIB"), charLgp["zaib.a"]);
        var menu = Unpack("data/menu/menu_us.lgp");
        Assert.Equal(new[] { "btl_win.tex", "buster.tex" }, menu.Keys);
        Assert.Equal(Resource("buster"), menu["buster.tex"]);
        var flevel = Unpack("data/field/flevel.lgp");
        // Ordinal order puts '_' (0x5F) before 's' (0x73), so md1_1 and md1_2 precede md1stin.
        Assert.Equal(new[] { "md1_1", "md1_2", "md1stin" }, flevel.Keys);
        // md1_2 still holds its packed content, its own name.
        Assert.Equal("md1_2", Encoding.ASCII.GetString(flevel["md1_2"]));
        using (var zip = new ZipArchive(new MemoryStream(Resource("flevel"))))
        {
            foreach (var entry in zip.Entries)
            {
                var field = new MemoryStream();
                entry.Open().CopyTo(field);
                // Each zip entry is matched by name without extension, so an entry md1_1.bin is
                // compared with md1_1.
                Assert.Equal(field.ToArray(), flevel[Path.GetFileNameWithoutExtension(entry.Name)]);
            }
        }

        // Name 7 in the game's text, materia 36, 40 and 44 with AP 0 in Vincent's first slots, the patch.
        var expected = (byte[])exe.Clone();
        new byte[] { 0x25, 0x41, 0x53, 0x59, 0x00, 0x2D, 0x4F, 0x44, 0x45, 0xFF, 0xFF, 0xFF }.CopyTo(expected, 0x5206B8 + 7 * 12);
        // Slot i starts at 0x40 + i * 4, and AP 0 gives three zero bytes after each id.
        new byte[] { 36, 0, 0, 0, 40, 0, 0, 0, 44, 0, 0, 0 }.CopyTo(expected, 0x520C94 + 0x40);
        new byte[] { 0xF7, 0xC1, 0x07, 0, 0, 0, 0x90, 0x90, 0x90, 0x90, 0x90 }.CopyTo(expected, 0x1C6AFC);
        // Every other byte must still equal the seeded original.
        Assert.True(expected.SequenceEqual(File.ReadAllBytes(Path.Combine(game, "ff7_en.exe"))));
        // A successful install leaves no working folder behind.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "velmeno")));
    }

    [Fact]
    public void InstallRefusesMissingFolderOrFile()
    {
        Assert.Equal(new[] { "The selected path doesn't exist." }, Install(game + "-missing", 1).Messages);

        File.Delete(Path.Combine(game, "data/menu/menu_us.lgp"));
        // The kernel and exe stay as they were, so the missing file is found before anything is
        // written.
        Assert.Equal(new[] { "One or more of the needed files could not be found." }, Install(game, 1).Messages);
        Assert.Equal("old kernel", File.ReadAllText(Path.Combine(game, "data/lang-en/kernel/KERNEL.BIN")));
        Assert.True(exe.SequenceEqual(File.ReadAllBytes(Path.Combine(game, "ff7_en.exe"))));
    }

    [Fact]
    public void FailedStepNamesTheFileAndUnlocksTheControls()
    {
        // Repacks flevel.lgp without md1_1, replacing the archive built by the constructor.
        Pack("data/field/flevel.lgp", "md1stin", "md1_2");

        var form = Install(game, 2);

        Assert.Equal(new[] { "Field md1_1.bin is missing.", "Encountered an error with flevel.lgp." }, form.Messages);
        Assert.True(form.Named["buttonBrowse"].Enabled);
        Assert.True(form.Named["buttonInstall"].Enabled);
        Assert.False(((TextBox)form.Named["textBoxPath"]).ReadOnly);
        // Left inside <temp>\velmeno, it would stop Windows from deleting that folder when Install is clicked again.
        Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), Directory.GetCurrentDirectory());
    }

    // Runs Form1 as Program does, fills the path box and clicks Install as Browse... leaves them, and
    // closes each message box as it opens, keeping its text, until the expected number were shown.
    private InstallForm Install(string path, int messages)
    {
        // Each run starts from the test output directory, which the failure test later expects to
        // find again.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        var form = new InstallForm();
        form.Shown += (sender, e) =>
        {
            form.Named["textBoxPath"].Text = path;
            // PerformClick ignores a disabled button, so Install is enabled first.
            form.Named["buttonInstall"].Enabled = true;
            ((Button)form.Named["buttonInstall"]).PerformClick();
        };
        // A Windows Forms timer ticks on the UI thread, and the message box's modal loop keeps
        // dispatching it.
        var timer = new Timer { Interval = 200 };
        // A job that hangs or shows too few messages still ends, and fails on them.
        var deadline = DateTime.Now.AddMinutes(1);
        timer.Tick += (sender, e) =>
        {
            // Any visible form other than the tested one is taken as the message box.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Visible);
            if (box != null)
            {
                // Mono draws the message box's text itself and keeps it in this field.
                form.Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) ?? box.Text);
                // The close is queued, so the next tick finds no box and then either waits or
                // stops.
                box.BeginInvoke((Action)box.Close);
            }
            else if (form.Messages.Count == messages || DateTime.Now > deadline)
            {
                timer.Stop();
                // Closing the form ends the Application.Run call below, which returns the form
                // with its recorded messages.
                form.Close();
            }
        };
        timer.Start();
        Application.Run(form);
        return form;
    }

    private class InstallForm : Form1
    {
        /// <summary>
        /// Built in the constructor, while Controls still holds every control; duplicate names
        /// would throw here.
        /// </summary>
        public InstallForm() => Named = Controls.Cast<Control>().ToDictionary(control => control.Name);

        public List<string> Messages { get; } = new List<string>();

        // Application.Run empties Controls when the form closes.
        public Dictionary<string, Control> Named { get; }
    }

    /// <summary>
    /// Each named resource is expected to hold raw bytes.
    /// </summary>
    private static byte[] Resource(string name) =>
        (byte[])new ResourceManager("VelmeNo.Properties.Resources", typeof(Form1).Assembly).GetObject(name);

    private void Write(string file, byte[] bytes)
    {
        var path = Path.Combine(game, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    // Each file holds its own name.
    private void Pack(string archive, params string[] files)
    {
        var folder = Path.Combine(game, "pack");
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            // Names are ASCII, so the written bytes read back as the same text.
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, archive)));
        Run("lgp.exe", folder, "\"" + folder + "\" \"" + Path.Combine(game, archive) + "\"");
        Directory.Delete(folder, true);
    }

    private SortedDictionary<string, byte[]> Unpack(string archive)
    {
        var folder = Path.Combine(game, "unpack");
        Directory.CreateDirectory(folder);
        // unlgp writes into its working directory, so the folder collects exactly this archive's
        // files.
        Run("unlgp.exe", folder, "\"" + Path.Combine(game, archive) + "\"");
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in Directory.GetFiles(folder))
        {
            files[Path.GetFileName(file)] = File.ReadAllBytes(file);
        }
        Directory.Delete(folder, true);
        return files;
    }

    private void Run(string tool, string directory, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(Path.Combine(lgpTools, tool), arguments) { WorkingDirectory = directory, UseShellExecute = false });
        process.WaitForExit();
        // A tool that fails returns 1, which fails the test here.
        Assert.Equal(0, process.ExitCode);
    }
}
