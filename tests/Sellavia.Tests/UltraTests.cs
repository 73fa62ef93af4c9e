/*
 * Exercises UltraService end to end, from chosen folders through worker scans to searches. Status
 * snapshots taken on each Changed event show the start and end of a scan. Later rescans check that
 * changed files are read again while files with the same size and write time are not, that the
 * index in the data folder serves a fresh service without a worker, and that a scan still
 * completes when the worker can't start. The race test deletes a file and adds a folder just as a
 * rescan starts. The last test places the tiny text model files so a query is matched by vector.
 */
using Sellavia.Core;
using Sellavia.Core.Ultra;
using SkiaSharp;

namespace Sellavia.Tests;

public class UltraTests
{
    [Fact]
    public async Task Scan_reads_the_folders_through_the_worker_and_searches_inside()
    {
        // data holds the settings and the index, and docs is the folder being scanned.
        string data = TestFiles.TempDir(), docs = TestFiles.TempDir();
        File.WriteAllText(Path.Combine(docs, "notes.txt"), "Meeting about the budget");
        File.WriteAllText(Path.Combine(docs, "other.txt"), "alpha beta");
        File.WriteAllBytes(Path.Combine(docs, "bill.docx"), TestFiles.Docx("March", "Invoice for March, payable in thirty days."));
        File.WriteAllBytes(Path.Combine(docs, "scan.png"), TestFiles.Png(SKColors.White, "INVOICE TOTAL DUE", "Payment within thirty days"));
        // Three bytes are not a readable PDF, yet the file still counts, so the total is 5: notes,
        // other, bill.docx, scan.png and broken.pdf, but not program.exe.
        File.WriteAllBytes(Path.Combine(docs, "broken.pdf"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(docs, "program.exe"), "not read");
        var settings = Settings.Load(data);
        settings.UltraFolders.Add(docs);
        var service = new UltraService(settings, data, TestFiles.WorkerPath);
        var seen = new List<UltraStatus>();
        // Records the status at every notification, so seen[0] is the state right after the scan
        // starts.
        service.Changed += () => seen.Add(service.Status);

        await service.Scan();

        // Starts at Scanning with 0 of 5 done and ends at 5 of 5, so the unreadable PDF still
        // counts as done.
        Assert.Equal(new UltraStatus(true, 5, 0), seen[0]);
        Assert.Equal(new UltraStatus(false, 5, 5), service.Status);
        var hits = service.Search("invoice");
        // Ordering the names makes the check independent of hit order; scan.png can only match
        // through text read from its pixels.
        Assert.Equal(["bill.docx", "scan.png"], hits.Select(h => Path.GetFileName(h.Path)).Order());
        Assert.All(hits, h => Assert.False(h.IsFolder));
        Assert.Equal("Invoice for March, payable in thirty days.", hits.Single(h => h.Path.EndsWith("bill.docx")).Why);
        // The query words appear in the other order and case, and Why returns the matched text.
        Assert.Equal("Meeting about the budget", Assert.Single(service.Search("budget meeting")).Why);

        // a changed file is read again; one whose size and time are as before is not
        File.WriteAllText(Path.Combine(docs, "notes.txt"), "Meeting about the invoice and more");
        var other = Path.Combine(docs, "other.txt");
        var stamp = File.GetLastWriteTimeUtc(other);
        File.WriteAllText(other, "gamma beta");
        // "alpha beta" and "gamma beta" are both 10 characters, so restoring the old time leaves
        // size and time unchanged and the stored text stays.
        File.SetLastWriteTimeUtc(other, stamp);
        await service.Scan();
        Assert.Contains(service.Search("invoice"), h => h.Path.EndsWith("notes.txt"));
        Assert.Empty(service.Search("gamma"));

        // the index survives a restart: found again without reading anything
        var restarted = new UltraService(settings, data, "/no/worker/here");
        // Three hits: bill.docx, scan.png and the rewritten notes.txt.
        Assert.Equal(3, restarted.Search("invoice").Count);
        Assert.Single(restarted.Search("alpha"));
        // a worker that can't start skips the new file, and the scan still ends
        File.WriteAllText(Path.Combine(docs, "new.txt"), "fresh words");
        await restarted.Scan();
        // new.txt is counted as done (6 of 6) though nothing was read from it.
        Assert.Equal(new UltraStatus(false, 6, 6), restarted.Status);
        Assert.Empty(restarted.Search("fresh"));
    }

    [Fact]
    public async Task A_rescan_goes_past_a_vanished_file_and_a_folder_chosen_meanwhile_is_scanned_next()
    {
        string data = TestFiles.TempDir(), docs = TestFiles.TempDir(), later = TestFiles.TempDir();
        File.WriteAllText(Path.Combine(docs, "gone.txt"), "soon deleted");
        File.WriteAllText(Path.Combine(docs, "kept.txt"), "kept words");
        File.WriteAllText(Path.Combine(later, "added.txt"), "added words");
        var settings = Settings.Load(data);
        settings.UltraFolders.Add(docs);
        var service = new UltraService(settings, data, TestFiles.WorkerPath);
        await service.Scan();

        // as the rescan starts, with its file list fixed: a file goes and a folder is chosen
        Task? next = null;
        // Acts only on the first notification of the rescan (Scanning with Done 0), and the next
        // check keeps later notifications from acting again.
        service.Changed += () =>
        {
            if (next is not null || service.Status is not { Scanning: true, Done: 0 }) return;
            File.Delete(Path.Combine(docs, "gone.txt"));
            settings.UltraFolders.Add(later);
            next = service.Scan();
            // A second Scan while one is already queued returns that same queued task.
            Assert.Same(next, service.Scan());
        };
        await service.Scan();
        // The file list was fixed at 2 when the rescan began, so the deleted file is passed over
        // and the count still reaches 2 of 2.
        Assert.Equal(new UltraStatus(false, 2, 2), service.Status);
        // A new service over the same data folder reads what the rescan saved.
        Assert.Single(new UltraService(settings, data, TestFiles.WorkerPath).Search("kept"));

        await next!;
        // The queued scan sees kept.txt and added.txt, and gone.txt is no longer found.
        Assert.Equal(new UltraStatus(false, 2, 2), service.Status);
        Assert.Single(service.Search("added"));
        Assert.Empty(service.Search("deleted"));
    }

    [Fact]
    public async Task With_the_text_model_a_query_finds_a_chunk_by_vector()
    {
        string data = TestFiles.TempDir(), docs = TestFiles.TempDir();
        Directory.CreateDirectory(DataFolder.Models(data));
        // The encoder and tokenizer go into the models folder under data before the service scans.
        File.WriteAllBytes(Path.Combine(DataFolder.Models(data), UltraModels.E5), TinyModels.TextEncoder());
        File.WriteAllBytes(Path.Combine(DataFolder.Models(data), UltraModels.E5Tokenizer), TinyModels.TokenizerJson());
        File.WriteAllText(Path.Combine(docs, "scan-7.txt"), "invoice zzz qqq");
        File.WriteAllText(Path.Combine(docs, "cat.txt"), "cat zzz");
        var settings = Settings.Load(data);
        settings.UltraFolders.Add(docs);
        var service = new UltraService(settings, data, TestFiles.WorkerPath);

        await service.Scan();

        // no word of the file starts with "invoices", but its chunk lies along the query
        var hit = Assert.Single(service.Search("invoices"));
        Assert.Equal(("scan-7.txt", "invoice zzz qqq"), (Path.GetFileName(hit.Path), hit.Why));
    }
}
