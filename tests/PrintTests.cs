/*
 * Runs the built program as a separate mono process against a CUPS queue and checks the PDFs the
 * queue writes into its spool folder. Each test writes config and content XML into its own
 * temporary folder and starts the program with those paths. It then waits for the process to end
 * and for the queue to empty, and takes only the spool files that were not there before. pdfinfo
 * and pdftotext read the results, including word boxes to compare position, size and alignment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// All tests share the one CUPS queue of stubs/pdf-printer.sh, so they stay in this one class.
public class PrintTests : IDisposable
{
    /// <summary>
    /// Run diffs this folder before and after each job, so PDFs left by earlier runs are ignored.
    /// </summary>
    const string Out = "/var/spool/pdf-printer";
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh folder that Dispose deletes
    /// with its contents.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public PrintTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Overwrites any file of the same name, so a second Content or Config call in one test
    /// replaces the first.
    /// </summary>
    string Write(string name, string xml)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, xml);
        return path;
    }

    // A content file of one page a word, each word a left-aligned item at 50, 50.
    string Content(params string[] words) => Write("content.xml",
        "<pages>" + string.Concat(words.Select(w => $"<page><text x='50' y='50' align='left'>{w}</text></page>")) + "</pages>");

    string Config(int offsetX = 0, int offsetY = 0) => Write("config.xml",
        "<config><printer_name></printer_name><font_name>DejaVu Sans</font_name><font_size>12</font_size>" +
        $"<offset_x>{offsetX}</offset_x><offset_y>{offsetY}</offset_y><page_size><width>827</width><height>1169</height></page_size>" +
        "<margin><left>50</left><right>50</right><top>50</top><bottom>50</bottom></margin></config>");

    /// <summary>
    /// Reads all of stdout before WaitForExit, so a full output pipe cannot stall the child; stderr
    /// is not captured.
    /// </summary>
    static string Tool(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    // Starts the built Program.exe as a user would; returns the PDFs that the job left in the stand-in's folder.
    static string[] Run(string cupsServer, params string[] args)
    {
        string[] before = Directory.GetFiles(Out);
        string exe = typeof(WindowsFormsApplication1.Form1).Assembly.Location;
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
        if (cupsServer != null) psi.EnvironmentVariables["CUPS_SERVER"] = cupsServer;
        using (var p = Process.Start(psi))
        {
            // A hung program is killed after 10 seconds so the assertion can fail rather than
            // block the run.
            bool ended = p.WaitForExit(10000);
            if (!ended) p.Kill();
            Assert.True(ended, "Program.exe did not end");
        }
        // Printing can finish after the program exits, so this polls lpstat -o every 100 ms, up to
        // 300 times (about 30 s), until no job is listed.
        for (int i = 0; i < 300 && Tool("lpstat", "-o") != ""; i++) Thread.Sleep(100);
        return Directory.GetFiles(Out).Except(before).ToArray();
    }

    [Fact]
    public void PrintsEachPageAndKeepsTheContent()
    {
        string content = Content("Alpha", "Beta");
        // Assert.Single fails on zero or several new PDFs and otherwise returns the one path.
        string pdf = Assert.Single(Run(null, Config(), content));
        // The spaces must match pdfinfo's padded label exactly.
        Assert.Contains("Pages:           2", Tool("pdfinfo", pdf));
        Assert.Equal("Alpha", Tool("pdftotext", $"-f 1 -l 1 \"{pdf}\" -").Trim());
        Assert.Equal("Beta", Tool("pdftotext", $"-f 2 -l 2 \"{pdf}\" -").Trim());
        // Without -d the program leaves the content file in place.
        Assert.True(File.Exists(content));
    }

    [Fact]
    public void DeleteFlagRemovesTheContentOncePrinted()
    {
        string content = Content("Gone");
        Assert.Single(Run(null, Config(), content, "-d"));
        Assert.False(File.Exists(content));
    }

    [Fact]
    public void MissingContentFilePrintsNothing()
    {
        Assert.Empty(Run(null, Config(), Path.Combine(dir, "missing.xml")));
    }

    [Fact]
    public void NoValidPrinterEndsWithoutPrinting()
    {
        Assert.Empty(Run("127.0.0.1:9", Config(), Content("None")));
    }

    // The box (xMin, yMin, xMax, yMax) of one word in pdftotext's -bbox output.
    static double[] Box(string bbox, string word)
    {
        // If the word is missing, every group is empty and double.Parse throws, which fails the
        // test.
        Match m = Regex.Match(bbox, $"xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\" xMax=\"([\\d.]+)\" yMax=\"([\\d.]+)\">{word}<");
        // Invariant culture keeps the decimal point parsing the same on any locale.
        return Enumerable.Range(1, 4).Select(g => double.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void PageRulesSizeAlignAndOffset()
    {
        string content = Write("content.xml", "<pages><page>" +
            "<text x='300' y='100' align='left'>Lefty</text>" +
            "<text x='300' y='200' align='left' size='24'>Bigword</text>" +
            "<text x='300' y='300' align='centre'>Middle</text>" +
            "<text x='300' y='400' align='right'>Righty</text>" +
            "<text x='300' y='500'>Carried</text></page></pages>");
        string plain = Tool("pdftotext", $"-bbox \"{Assert.Single(Run(null, Config(), content))}\" -");
        // Same content, printed again with offsets 40 and 70, for comparison with the unshifted
        // run.
        string shifted = Tool("pdftotext", $"-bbox \"{Assert.Single(Run(null, Config(40, 70), content))}\" -");
        double[] left = Box(plain, "Lefty"), big = Box(plain, "Bigword"), middle = Box(plain, "Middle"), right = Box(plain, "Righty");

        // size overrides font_size for its own item alone
        Assert.InRange((big[3] - big[1]) / (left[3] - left[1]), 1.8, 2.2);
        // Righty, at the default size, matches Lefty's height, so size=24 did not carry over to
        // later items.
        Assert.Equal(left[3] - left[1], right[3] - right[1], 0.5);

        // left edge, middle and right edge stand at the same x
        Assert.Equal(left[0], (middle[0] + middle[2]) / 2, 2.0);
        Assert.Equal(left[0], right[2], 2.0);
        // an item with no align keeps the one before it
        Assert.Equal(left[0], Box(plain, "Carried")[2], 2.0);

        // the offsets move every item by the same amount
        double dx = Box(shifted, "Lefty")[0] - left[0], dy = Box(shifted, "Lefty")[1] - left[1];
        // In pdftotext's coordinates y grows downward, so positive offsets must raise both xMin
        // and yMin.
        Assert.True(dx > 0 && dy > 0);
        foreach (string word in new[] { "Bigword", "Middle", "Righty" })
        {
            Assert.Equal(dx, Box(shifted, word)[0] - Box(plain, word)[0], 1.0);
            Assert.Equal(dy, Box(shifted, word)[1] - Box(plain, word)[1], 1.0);
        }
    }
}
