/*
 * Covers the company's print and email template repositories and the master-side template library.
 * The first test adds a default sales-order template and checks that it displaces the seeded
 * default, and that deleting it hands the default back. The email side does the same, but it marks
 * the seeded template default again before the delete, and the deleted row can still be fetched by
 * id. The second test saves a library print template, previews it against the company, copies it
 * in and makes it the default, then saves it and the company's chart of accounts back to the
 * library. Names carry a random six-character tag so reruns on the same tenant don't collide.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // A company's own print and email templates per voucher type, and the platform's template library and the
    // administrator's copy of a library template into a company.
    [Collection("tenant")]
    public class TemplateTests
    {
        /// <summary>
        /// Voucher type ids; 35 reads back with the code "SO".
        /// </summary>
        private const int SalesOrder = 35, Quotation = 11;
        private readonly TenantFixture _t;
        public TemplateTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_new_default_template_of_a_voucher_type_demotes_the_old_one_and_deleting_it_hands_the_default_back()
        {
            var ctx = _t.SignIn();
            var tag = Guid.NewGuid().ToString("N")[..6];
            var prints = new VoucherTemplateRepository(ctx);
            // Kept so the test can check that the default returns to it after the new template is
            // deleted.
            var seeded = (await prints.GetDefaultAsync(SalesOrder))!;
            var compact = new VoucherTemplate
            {
                VchTypeId = SalesOrder, Name = "Compact " + tag, HtmlContent = "<p>{{FullVchNo}}</p>", PageSize = "A5", Orientation = "Landscape",
                IsDefault = true, UserIdAdd = _t.Login.TenantAppUserId
            };
            Assert.True(await prints.AddAsync(compact));
            var printed = (await prints.GetDefaultAsync(SalesOrder))!;
            // The default read returns the new row with its own page setup, together with the
            // voucher type's code.
            Assert.Equal((compact.Id, "A5", "Landscape", "SO"), (printed.Id, printed.PageSize, printed.Orientation, printed.VoucherTypeCode));
            // Adding with IsDefault true leaves exactly one default for the type, so the seeded
            // one was demoted.
            Assert.Single(await prints.GetAllForVoucherTypeAsync(SalesOrder), t => t.IsDefault);
            Assert.True(await prints.DeleteAsync(compact.Id!.Value));
            Assert.Equal(seeded.Id, (await prints.GetDefaultAsync(SalesOrder))!.Id);

            var emails = new EmailTemplateRepository(ctx);
            var seededEmail = (await emails.GetByVchTypeIdAsync(SalesOrder)).Single(t => t.IsDefault);
            Assert.True(await emails.AddAsync(new EmailTemplate
            {
                VchTypeId = SalesOrder, Name = "Short " + tag, Subject = "Order {{FullVchNo}}", BodyHtml = "<p>Your order.</p>", IsDefault = true,
                UserIdAdd = _t.Login.TenantAppUserId
            }));
            var listed = (await emails.GetByVchTypeIdAsync(SalesOrder)).ToList();
            // The listing puts the new default first, so listed[0] is the template just added.
            Assert.Equal(("Short " + tag, true), (listed[0].Name, listed[0].IsDefault));
            Assert.False(listed.Single(t => t.Id == seededEmail.Id).IsDefault);
            seededEmail.IsDefault = true;
            // The seeded template is made default again before the new one is deleted, so the type
            // still has a default afterwards.
            Assert.True(await emails.UpdateAsync(seededEmail));
            Assert.True(await emails.DeleteAsync(listed[0].Id));
            Assert.Equal(new[] { seededEmail.Id }, (await emails.GetByVchTypeIdAsync(SalesOrder)).Select(t => t.Id));
            // The deleted template drops out of the listing, yet GetByIdAsync still returns it.
            Assert.NotNull(await emails.GetByIdAsync(listed[0].Id));
        }

        [Fact]
        public async Task A_library_template_previews_on_the_company_is_copied_into_it_as_its_default_and_goes_back_to_the_library()
        {
            var ctx = _t.SignIn();
            var tag = Guid.NewGuid().ToString("N")[..6];
            var master = _t.Master;
            var html = "<h1>Quotation {{FullVchNo}}</h1><p>{{CompanyName}}</p>";
            // No orientation is given here, and the library then lists it as "Portrait"; user id 1
            // saves it.
            var libraryId = await master.SavePrintTemplateAsync(new LibPrintTemplate
            {
                VchTypeId = Quotation, Name = "Slim quotation " + tag, Description = "One column", HtmlContent = html, PageSize = "A5", IsActive = true
            }, 1);
            Assert.Contains(await master.GetPrintTemplatesAsync(true), t => t.Id == libraryId && !t.IsBuiltIn && t.Orientation == "Portrait");

            // The preview renders the HTML with the company's data, and no "{{" placeholder is
            // left unfilled.
            var preview = await master.PreviewTemplateAsync(new TemplatePreviewRequest { CompanyId = _t.CompanyId, VchTypeId = Quotation, Html = html, CurrencyCode = "AED" });
            Assert.Contains("Gulf Trading LLC", preview.Html);
            Assert.DoesNotContain("{{", preview.Html);

            // The copy source for this company suggests Quotation as its target type.
            var source = (await master.GetTemplateCopySourcesAsync(_t.CompanyId, null, false)).Single(s => s.Id == libraryId);
            Assert.Equal(Quotation, source.SuggestedTargetVchTypeId);
            var copied = await master.CopyTemplatesAsync(_t.CompanyId, new TemplateCopyRequest
            {
                Items = { new TemplateCopyItem { SourceTemplateId = libraryId, TargetVchTypeId = Quotation, Name = "Our quotation " + tag } }
            });
            Assert.Single(copied);
            var ours = (await master.GetTenantTemplatesAsync(_t.CompanyId, false)).Single(t => t.Name == "Our quotation " + tag);
            // The copy arrives non-default, so it has to be made the default explicitly before the
            // company prints with it.
            await master.SetTenantTemplateDefaultAsync(_t.CompanyId, ours.Id, false);
            var printed = (await new VoucherTemplateRepository(ctx).GetDefaultAsync(Quotation))!;
            // The company's default now serves the library HTML and A5 page size unchanged.
            Assert.Equal((ours.Id, html, "A5"), (printed.Id!.Value, printed.HtmlContent, printed.PageSize));

            var backId = await master.SaveTemplateFromCompanyAsync(new TemplateFromCompanyRequest
            {
                CompanyId = _t.CompanyId, TemplateId = ours.Id, Name = "Gulf quotation " + tag, Description = "From Gulf Trading"
            }, 1);
            var back = (await master.GetPrintTemplateAsync(backId))!;
            // The template saved back to the library records the company it came from by name.
            Assert.Equal((html, "Gulf Trading LLC"), (back.HtmlContent, back.SourceCompanyName));

            // the company's chart of accounts goes into the library too, for the next company's setup
            var chartId = await master.SaveChartFromCompanyAsync(new ChartFromCompanyRequest
            {
                CompanyId = _t.CompanyId, Name = "Gulf trading chart " + tag, BusinessType = "trading", Description = "From Gulf Trading"
            }, 1);
            // More than 50 accounts counted shows that the company's whole chart was taken, not an
            // empty shell.
            Assert.True((await master.GetChartTemplateAsync(chartId))!.AccountCount > 50);
            // Removed again, so the library listing no longer shows it.
            await master.DeleteChartTemplateAsync(chartId);
            Assert.DoesNotContain(await master.GetChartTemplatesAsync(false), c => c.Id == chartId);
        }
    }
}
