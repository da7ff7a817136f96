/*
 * Round-trips files through the two attachment repositories against the tenant database shared by
 * the "tenant" collection. TransactionDocumentRepository keys files by a document type name and an
 * id, and ClientDocumentRepository keys them by a client id. Each test uploads bytes, reads back
 * the single listing, downloads the same bytes, deletes the file and checks that the listing is
 * empty.
 */
using System.Text;
using FiscalApp.Lib.Repositories.AttachmentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // Files attached to a document, and a customer's or vendor's own documents.
    [Collection("tenant")]
    public class AttachmentTests
    {
        /// <summary>
        /// Shared fixture: SignIn gives the tenant context and Login.TenantAppUserId gives the
        /// acting user.
        /// </summary>
        private readonly TenantFixture _t;
        public AttachmentTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_file_attached_to_an_invoice_is_listed_with_its_uploader_downloaded_and_removed()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "ATTACH");
            var documents = new TransactionDocumentRepository(ctx);
            var bytes = Encoding.UTF8.GetBytes("%PDF-1.4 signed delivery copy");

            // The upload names its document by the type string "Invoice" and the id, and the
            // listing is read back by the same pair.
            Assert.True(await documents.UploadAsync("Invoice", invoice.Id, "signed.pdf", "application/pdf", bytes, "Customer's signed copy", user));
            var listed = Assert.Single(await documents.GetForTransactionAsync("Invoice", invoice.Id));
            // UploadedByName must equal the uploader's user name, so the listing carries the name
            // as well as the id.
            var owner = (await new AppUserRepository(ctx).GetByIdAsync(user))!.Name;
            Assert.Equal(("signed.pdf", "application/pdf", (long)bytes.Length, "Customer's signed copy", owner),
                (listed.FileName, listed.FileType, listed.FileSizeBytes, listed.Note, listed.UploadedByName));
            var file = (await documents.DownloadAsync(listed.Id))!.Value;
            Assert.Equal(bytes, file.Bytes);
            Assert.Equal("signed.pdf", file.FileName);

            Assert.True(await documents.DeleteAsync(listed.Id, user));
            Assert.Empty(await documents.GetForTransactionAsync("Invoice", invoice.Id));
            // Once deleted, the download gives null rather than an empty file.
            Assert.Null(await documents.DownloadAsync(listed.Id));
        }

        [Fact]
        public async Task A_vendors_trade_licence_is_kept_with_the_vendor_downloaded_and_removed()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            // The Guid suffix keeps the vendor name unique in the shared tenant database.
            var vendor = await StockSetup.NewClientAsync(ctx, 'V', "Licence vendor " + Guid.NewGuid().ToString("N")[..6]);
            var documents = new ClientDocumentRepository(ctx);
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

            Assert.True(await documents.UploadAsync(vendor, "trade-licence.png", "image/png", bytes, "Valid to December", user));
            var listed = Assert.Single(await documents.GetForVendorAsync(vendor));
            // The size of 7 is the length of the byte array above.
            Assert.Equal((vendor, "trade-licence.png", 7L, "Valid to December"), (listed.ClientId, listed.FileName, listed.FileSizeBytes, listed.Note));
            Assert.Equal(bytes, (await documents.DownloadAsync(listed.Id))!.Value.Bytes);

            Assert.True(await documents.DeleteAsync(listed.Id, user));
            Assert.Empty(await documents.GetForVendorAsync(vendor));
        }
    }
}
