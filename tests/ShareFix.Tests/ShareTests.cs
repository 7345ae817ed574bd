using System.IO;
using System.Linq;
using ShareFix.Core;
using ShareFix.Pages;
using Xunit;

namespace ShareFix.Tests
{
    /// <summary>共享管理: folder shares and printers, with the name and path rules they rest on.</summary>
    public class ShareTests : OnFreshMachine
    {
        [Fact]
        public void FolderShareIsAddedListedAndDeletedWhileSystemSharesAreMarked()
        {
            string folder = NewFolder();
            var log = new CollectingLog();

            Assert.True(ShareManager.AddFolderShare("Docs", folder, false, log));
            Assert.True(ShareManager.GrantEveryoneRead(folder, log));
            ShareEntry docs = ShareManager.ListShares().Single(s => s.Name == "Docs");
            Assert.Equal(folder, docs.Path);
            Assert.False(docs.IsSystemShare);
            // Only user folder shares are counted; the "$" shares are not.
            Assert.Equal(1, ShareManager.CountUserFolders());
            // The page refuses to delete these.
            Assert.All(ShareManager.ListShares().Where(s => s.Name.EndsWith("$")), s => Assert.True(s.IsSystemShare));

            // A second share with the same name fails, whatever the flag.
            Assert.False(ShareManager.AddFolderShare("Docs", folder, true, log));
            Assert.True(ShareManager.DeleteShare("Docs", log));
            Assert.DoesNotContain(ShareManager.ListShares(), s => s.Name == "Docs");
            // Deleting a share that is gone returns false.
            Assert.False(ShareManager.DeleteShare("Docs", log));

            // A folder that ends in a backslash, as a drive root does.
            string root = Directory.CreateDirectory(NewFolder() + "\\").FullName;
            Assert.True(ShareManager.AddFolderShare("Root", root, true, log));
            Assert.True(ShareManager.GrantEveryoneRead(root, log));
            // The path is listed exactly as given, trailing backslash included.
            Assert.Equal(root, ShareManager.ListShares().Single(s => s.Name == "Root").Path);
        }

        [Fact]
        public void FolderShareNeedsANameAnExistingFolderAndNoQuotes()
        {
            var log = new CollectingLog();
            Assert.False(ShareManager.AddFolderShare("Gone", NewFolder() + "/missing", true, log));
            Assert.Contains(log.Entries, e => e.Text.StartsWith("目录不存在"));
            // A blank name and a name holding a quote are both rejected.
            Assert.False(ShareManager.AddFolderShare(" ", NewFolder(), true, log));
            Assert.False(ShareManager.AddFolderShare("a\"b", NewFolder(), true, log));
            // None of the rejected calls may leave a share behind.
            Assert.Equal(0, ShareManager.CountUserFolders());
        }

        [Fact]
        public void PrinterIsSharedThenItsShareIsCancelled()
        {
            var log = new CollectingLog();
            Assert.True(PrinterSupport.SharePrinter("Microsoft XPS Document Writer", "XPS", log));
            Assert.Equal("XPS", PrinterSupport.ShareName("Microsoft XPS Document Writer"));
            Assert.Contains(ShareManager.ListShares(), s => s.Name == "XPS" && s.TypeText == "打印机");
            // One shared printer is enough for the shared-folders check to pass.
            Assert.Equal(CheckOutcome.Ok, Check(Diagnostics.Run(null), "共享目录").Outcome);

            Assert.True(PrinterSupport.UnsharePrinter("Microsoft XPS Document Writer", log));
            // An unshared printer gives an empty string, not null.
            Assert.Equal(string.Empty, PrinterSupport.ShareName("Microsoft XPS Document Writer"));
        }

        [Fact]
        public void PrinterShareIsCheckedByReadingItBack()
        {
            var log = new CollectingLog();
            Assert.False(PrinterSupport.SharePrinter("No Such Printer", "Nope", log));
            // An unknown printer is caught only when the share read back after the call is
            // missing.
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Error && e.Text.Contains("共享未生效"));
            // A slash in the share name, a quote in the printer name and a blank share name are
            // each rejected.
            Assert.False(PrinterSupport.SharePrinter("Microsoft Print to PDF", "a/b", log));
            Assert.False(PrinterSupport.SharePrinter("Microsoft \"Print", "PDF", log));
            Assert.False(PrinterSupport.SharePrinter("Microsoft Print to PDF", " ", log));
            Assert.Empty(PrinterSupport.ListSharedPrinters());
        }

        [Fact]
        public void NetworkPrinterSharedByThisMachineConnectsAndOtherHostsFail()
        {
            var log = new CollectingLog();
            PrinterSupport.SharePrinter("Microsoft Print to PDF", "PDF", log);

            Assert.True(PrinterSupport.ConnectNetworkPrinter(@"\\127.0.0.1\PDF", log));
            Assert.Contains(PrinterSupport.ListPrinters(), p => p.Name == @"\\127.0.0.1\PDF");

            Assert.False(PrinterSupport.ConnectNetworkPrinter(@"\\otherpc\Laser", log));
            // Neither a local name that holds the share name nor an empty share name is a connection.
            Assert.False(PrinterSupport.ConnectNetworkPrinter(@"\\otherpc\PDF", log));
            Assert.False(PrinterSupport.ConnectNetworkPrinter(@"\\otherpc\", log));
            Assert.False(PrinterSupport.ConnectNetworkPrinter("PDF", log));
            Assert.False(PrinterSupport.ConnectNetworkPrinter("\\\\127.0.0.1\\\"PDF", log));
            Assert.Equal(3, PrinterSupport.ListPrinters().Count);
        }

        [Fact]
        public void SuggestedShareNameKeepsLettersAndDigitsJoinedByOneUnderscore()
        {
            Assert.Equal("HP_LaserJet_1020", SharePage.SuggestShareNameFor("HP LaserJet 1020"));
            Assert.Equal("HP_1020", SharePage.SuggestShareNameFor("HP - 1020"));
            Assert.Equal("惠普_打印机", SharePage.SuggestShareNameFor(" 惠普  打印机 "));
            // Names are cut to 20 characters: "Microsoft_Print_to_P" is 20 long.
            Assert.Equal("Microsoft_Print_to_P", SharePage.SuggestShareNameFor("Microsoft Print to PDF"));
            // When nothing usable is left, the name falls back to "Printer".
            Assert.Equal("Printer", SharePage.SuggestShareNameFor("(#)"));
        }
    }
}
