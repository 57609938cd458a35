/*
 * Installs a mod into an FF7 folder the user picks: it checks that the game and tool files exist,
 * overwrites KERNEL.BIN and scene.bin with embedded resources, and unpacks char.lgp, flevel.lgp
 * and menu_us.lgp with an external unlgp.exe. It then drops new entries into the unpacked folders,
 * repacks them with lgp.exe over the originals, and edits the game executable. Each step runs on a
 * pool thread and returns false after showing its own error, so the click handler stops at the
 * first failure. Steps share tempDirectory, where each archive unpacks into a folder named after
 * it, and the process current directory, which the step methods change. Every unpack comes before
 * the edits, and the edits come before the repacks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelmeNo.Properties;
using Editor.Core;

namespace VelmeNo;

public class Form1 : Form
{
    /// <summary>
    /// Captured before any step changes the current directory; the tool folder is found under it,
    /// and failure paths and the finished install set the current directory back to it.
    /// </summary>
    private readonly string workingDirectory;
    /// <summary>
    /// Wiped and recreated at the start of each install; each archive unpacks into a subfolder
    /// named after the file without extension, for example &lt;temp&gt;\velmeno\flevel.
    /// </summary>
    private readonly string tempDirectory;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox textBoxPath;
    private System.Windows.Forms.Button buttonBrowse;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Button buttonInstall;

    public Form1()
    {
        InitializeComponent();

        workingDirectory = Directory.GetCurrentDirectory();
        // GetTempPath ends with a separator, so this gives <temp>\velmeno.
        tempDirectory = Path.GetTempPath() + "velmeno";
    }
    
    /// <summary>
    /// Result and path are read inside the using block so the dialog is disposed before any message
    /// box appears; Cancel leaves the text and the Install button as they were.
    /// </summary>
    private void buttonBrowse_Click(object sender, EventArgs e)
    {
        DialogResult folderBrowseResult;
        string path;

        using (var folderBrowse = new FolderBrowserDialog())
        {
            folderBrowseResult = folderBrowse.ShowDialog();
            path = folderBrowse.SelectedPath;
        }

        if (folderBrowseResult == DialogResult.OK)
        {
            if (Directory.Exists(path))
            {
                textBoxPath.Text = path;
                buttonInstall.Enabled = true;
            }
            else
            {
                MessageBox.Show(@"Invalid path.", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    
    /// <summary>
    /// The text box is editable, so the path is checked again here rather than trusting the earlier
    /// browse.
    /// </summary>
    private async void buttonInstall_Click(object sender, EventArgs e)
    {
        var ff7Path = textBoxPath.Text;
        if (!Directory.Exists(ff7Path))
        {
            MessageBox.Show(@"The selected path doesn't exist.", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        
        // Paths assume the English-language data layout; the lgp folder names come from these file
        // names, so they must stay in step with the archive names passed below.
        var exePath = ff7Path + @"\ff7_en.exe";
        var kernelPath = ff7Path + @"\data\lang-en\kernel\KERNEL.BIN";
        var scenePath = ff7Path + @"\data\lang-en\battle\scene.bin";
        var flevelPath = ff7Path + @"\data\field\flevel.lgp";
        var charLGPPath = ff7Path + @"\data\field\char.lgp";
        var menuPath = ff7Path + @"\data\menu\menu_us.lgp";

        var lgpToolsPath = workingDirectory + @"\lgp_tools";
        // All eight files are checked before anything is written, so a missing file or tool aborts
        // without touching the game folder.
        if (!File.Exists(exePath) || !File.Exists(kernelPath) || !File.Exists(scenePath) || !File.Exists(flevelPath) ||
            !File.Exists(charLGPPath) || !File.Exists(menuPath) || !File.Exists(lgpToolsPath + @"\lgp.exe") ||
            !File.Exists(lgpToolsPath + @"\unlgp.exe"))
        {
            MessageBox.Show(@"One or more of the needed files could not be found.", @"Error", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        // Only a failure unlocks these again.
        buttonBrowse.Enabled = false;
        buttonInstall.Enabled = false;
        textBoxPath.ReadOnly = true;
        
        // Removing leftovers from an earlier run means every unpack folder starts empty.
        try
        {
            if (Directory.Exists(tempDirectory))
            {
                Directory.Delete(tempDirectory, true);
            }
            Directory.CreateDirectory(tempDirectory);
        }
        catch (Exception err)
        {
            MessageBox.Show(@"Failed to create install directory: " + err.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            buttonBrowse.Enabled = true;
            buttonInstall.Enabled = true;
            textBoxPath.ReadOnly = false;
            return;
        }

        // Each step is awaited on a pool thread so the window stays responsive; the await resumes
        // on the UI thread, which lets InstallFailedNotice update controls.
        var succeeded = await Task.Run(() => ReplaceFile(kernelPath, Resources.KERNEL));
        if (!succeeded)
        {
            InstallFailedNotice("KERNEL.BIN");
            return;
        }
        succeeded = await Task.Run(() => ReplaceFile(scenePath, Resources.scene));
        if (!succeeded)
        {
            InstallFailedNotice("scene.bin");
            return;
        }
        succeeded = await Task.Run(() => UnpackLGP(charLGPPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("char.lgp");
            return;
        }
        succeeded = await Task.Run(() => UnpackLGP(flevelPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("flevel.lgp");
            return;
        }
        succeeded = await Task.Run(() => UnpackLGP(menuPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("menu_us.lgp");
            return;
        }
        // "char" and "menu_us" must equal the file names without extension of the unpacked
        // archives, because that is the folder UnpackLGP created and RepackLGP packs.
        succeeded = await Task.Run(() => AddFileToArchive(lgpToolsPath, "char", "zaib.a", Resources.ZAIB));
        if (!succeeded)
        {
            InstallFailedNotice("char.lgp");
            return;
        }
        // flevel receives several replacement entries from an embedded zip rather than a single
        // file.
        succeeded = await Task.Run(() => CopyFromArchive(lgpToolsPath, "flevel", Resources.flevel));
        if (!succeeded)
        {
            InstallFailedNotice("flevel.lgp");
            return;
        }
        succeeded = await Task.Run(() => AddFileToArchive(lgpToolsPath, "menu_us", "buster.tex", Resources.buster));
        if (!succeeded)
        {
            InstallFailedNotice("menu_us.lgp");
            return;
        }
        succeeded = await Task.Run(() => RepackLGP(charLGPPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("char.lgp");
            return;
        }
        succeeded = await Task.Run(() => RepackLGP(flevelPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("flevel.lgp");
            return;
        }
        succeeded = await Task.Run(() => RepackLGP(menuPath, lgpToolsPath));
        if (!succeeded)
        {
            InstallFailedNotice("menu_us.lgp");
            return;
        }

        // Materia slots are set only when the editor exposes Vincent; the name change and WriteEXE
        // run either way.
        var editor = new EXEeditor(exePath);
        if (editor.Vincent != null)
        {
            editor.Vincent.Materia[0] = new EquippedMateria(36, 0);
            editor.Vincent.Materia[1] = new EquippedMateria(40, 0);
            editor.Vincent.Materia[2] = new EquippedMateria(44, 0);
        }
        editor.CharacterNames[7] = new FFText("Easy Mode", 12);
        editor.WriteEXE(null);
        // FileMode.Open with write access overwrites bytes in place without truncating; eleven
        // bytes go in from the fixed offset: three given bytes, three zeros, then five 0x90. This
        // runs after WriteEXE, so it patches the file as WriteEXE left it.
        using (var exeFile = new FileStream(exePath, FileMode.Open, FileAccess.Write))
        {
            exeFile.Seek(0x1C6AFC, SeekOrigin.Begin);
            exeFile.WriteByte(0xF7);
            exeFile.WriteByte(0xC1);
            exeFile.WriteByte(0x07);
            for (var i = 0; i < 3; i++)
            {
                exeFile.WriteByte(0x00);
            }
            for (var i = 0; i < 5; i++)
            {
                exeFile.WriteByte(0x90);
            }
        }
        
        MessageBox.Show(@"Install successful!", @"Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // RepackLGP leaves the current directory at tempDirectory, and Windows cannot delete a
        // directory that is the current one, so the directory is restored first.
        Directory.SetCurrentDirectory(workingDirectory);
        Directory.Delete(tempDirectory, true);
    }

    /// <summary>
    /// Only restores the controls; each step method has already restored the current directory, and
    /// the leftover temp folder is wiped at the next install.
    /// </summary>
    private void InstallFailedNotice(string filename)
    {
        MessageBox.Show(@"Encountered an error with " + filename + @".", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        buttonBrowse.Enabled = true;
        buttonInstall.Enabled = true;
        textBoxPath.ReadOnly = false;
    }

    /// <summary>
    /// Overwrites the whole file with the embedded bytes; the error is shown here, so the caller
    /// only names the file.
    /// </summary>
    private bool ReplaceFile(string file, byte[] update)
    {
        try
        {
            File.WriteAllBytes(file, update);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies the archive to &lt;temp&gt;\&lt;name&gt;.lgp and runs unlgp on that copy with the
    /// empty &lt;temp&gt;\&lt;name&gt; folder as current directory, so the original archive is
    /// never opened by the tool. Success needs exit code 0 and the folder still present. For
    /// example, flevel.lgp gives &lt;temp&gt;\velmeno\flevel and a temporary
    /// &lt;temp&gt;\velmeno\flevel.lgp, which is deleted afterwards.
    /// </summary>
    private bool UnpackLGP(string lgp, string lgpDir)
    {
        try
        {
            var archiveName = Path.GetFileNameWithoutExtension(lgp);
            var unlgp = lgpDir + @"\unlgp.exe";
            var archiveDir = tempDirectory + @"\" + archiveName;
            var tempLGP = archiveDir + @".lgp";

            if (Directory.Exists(archiveDir))
            {
                Directory.Delete(archiveDir, true);
            }
            Directory.CreateDirectory(archiveDir);
            Directory.SetCurrentDirectory(archiveDir);
            if (File.Exists(tempLGP))
            {
                File.Delete(tempLGP);
            }
            File.Copy(lgp, tempLGP);
            Thread.Sleep(1000);
            var startInfo = new ProcessStartInfo(unlgp);
            startInfo.Arguments = "\"" + tempLGP + "\"";
            using var process = Process.Start(startInfo);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("Unpacking failed.");
            }
            if (!Directory.Exists(archiveDir))
            {
                throw new Exception("Unpacking failed.");
            }
            File.Delete(tempLGP);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Directory.SetCurrentDirectory(workingDirectory);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the bytes to &lt;temp&gt;\fileName, then moves them into the unpacked folder,
    /// replacing any entry of the same name; zaib.a, for example, ends up as
    /// &lt;temp&gt;\velmeno\char\zaib.a.
    /// </summary>
    private bool AddFileToArchive(string basePath, string archiveName, string fileName, byte[] fileBytes)
    {
        try
        {
            var newFile = tempDirectory + @"\" + fileName;
            var archivePath = tempDirectory + @"\" + archiveName;
            File.WriteAllBytes(newFile, fileBytes);

            var destFile = archivePath + @"\" + fileName;
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
            }
            File.Move(newFile, destFile);
            File.Delete(newFile);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Directory.SetCurrentDirectory(workingDirectory);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the zip to &lt;temp&gt;\temp.zip and extracts it to &lt;temp&gt;\temp, taking only
    /// top-level files from a subfolder named after the archive if there is one, else from the
    /// extraction root. Fewer than two files counts as a failed extraction.
    /// </summary>
    private bool CopyFromArchive(string basePath, string archiveName, byte[] archive)
    {
        try
        {
            var tempArchivePath = tempDirectory + @"\temp";
            var tempArchiveName = tempArchivePath + @".zip";
            var extractPath = tempArchivePath + @"\" + archiveName;
            var archivePath = tempDirectory + @"\" + archiveName;
            File.WriteAllBytes(tempArchiveName, archive);
            if (Directory.Exists(tempArchivePath))
            {
                Directory.Delete(tempArchivePath, true);
            }
            ZipFile.ExtractToDirectory(tempArchiveName, tempArchivePath);
            
            var files = Directory.Exists(extractPath) ? Directory.GetFiles(extractPath) : Directory.GetFiles(tempArchivePath);
            if (files.Length > 1)
            {
                foreach (var file in files)
                {
                    // The extension is stripped, so a zip entry named abc.bin replaces the
                    // unpacked entry abc.
                    var destFile = archivePath + @"\" + Path.GetFileNameWithoutExtension(file);
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }
                    else if (archiveName == "flevel")
                    {
                        throw new IOException(@"Field " + Path.GetFileName(file) + @" is missing.");
                    }
                    File.Move(file, destFile);
                }
            }
            else
            {
                throw new IOException(@"Extraction failed.");
            }
            
            File.Delete(tempArchiveName);
            Directory.Delete(tempArchivePath, true);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Directory.SetCurrentDirectory(workingDirectory);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs lgp.exe from tempDirectory with relative arguments, for example "menu_us menu_us.lgp",
    /// then requires exit code 0 and the new &lt;temp&gt;\menu_us.lgp before swapping it in and
    /// removing the unpacked folder.
    /// </summary>
    private bool RepackLGP(string destFile, string lgpDir)
    {
        try
        {
            var archiveName = Path.GetFileNameWithoutExtension(destFile);
            var lgp = lgpDir + @"\lgp.exe";
            var archiveDir = tempDirectory + @"\" + archiveName;
            var tempLGP = archiveDir + @".lgp";
            Directory.SetCurrentDirectory(tempDirectory);
            Thread.Sleep(1000);
            using var process = Process.Start(lgp, archiveName + " " + archiveName + ".lgp");
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("Repacking failed.");
            }
            if (!File.Exists(tempLGP))
            {
                throw new Exception("Repacking failed.");
            }
            // File.Move without overwrite throws when the target exists, so the original is
            // deleted first.
            File.Delete(destFile);
            File.Move(tempLGP, destFile);
            Directory.Delete(archiveDir, true);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Directory.SetCurrentDirectory(workingDirectory);
            return false;
        }

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Install starts disabled and only a successful browse enables it; both buttons get their
    /// click handlers here.
    /// </summary>
    private void InitializeComponent()
    {
        label1 = new System.Windows.Forms.Label();
        textBoxPath = new System.Windows.Forms.TextBox();
        buttonBrowse = new System.Windows.Forms.Button();
        label2 = new System.Windows.Forms.Label();
        buttonInstall = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(127, 15);
        label1.TabIndex = 0;
        label1.Text = "Locate your FF7 folder:";
        // 
        // textBoxPath
        // 
        textBoxPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        textBoxPath.Location = new System.Drawing.Point(12, 27);
        textBoxPath.Name = "textBoxPath";
        textBoxPath.Size = new System.Drawing.Size(229, 23);
        textBoxPath.TabIndex = 1;
        // 
        // buttonBrowse
        // 
        buttonBrowse.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        buttonBrowse.Location = new System.Drawing.Point(247, 26);
        buttonBrowse.Name = "buttonBrowse";
        buttonBrowse.Size = new System.Drawing.Size(75, 23);
        buttonBrowse.TabIndex = 2;
        buttonBrowse.Text = "Browse...";
        buttonBrowse.UseVisualStyleBackColor = true;
        buttonBrowse.Click += new System.EventHandler(buttonBrowse_Click);
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(12, 58);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(128, 15);
        label2.TabIndex = 3;
        label2.Text = "...Then just click install!";
        // 
        // buttonInstall
        // 
        buttonInstall.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        buttonInstall.Enabled = false;
        buttonInstall.Location = new System.Drawing.Point(12, 76);
        buttonInstall.Name = "buttonInstall";
        buttonInstall.Size = new System.Drawing.Size(310, 23);
        buttonInstall.TabIndex = 4;
        buttonInstall.Text = "Install";
        buttonInstall.UseVisualStyleBackColor = true;
        buttonInstall.Click += new System.EventHandler(buttonInstall_Click);
        // 
        // Form1
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        Font = new System.Drawing.Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(334, 111);
        Controls.Add(buttonInstall);
        Controls.Add(label2);
        Controls.Add(buttonBrowse);
        Controls.Add(textBoxPath);
        Controls.Add(label1);
        Name = "Form1";
        Text = "Vincent's Gambit";
        ResumeLayout(false);
        PerformLayout();
    }
}
