/*
 * Runs the plug-in inside an in-memory Dataverse context with CRUD support. One test passes line
 * items for an invoice that already has a linked item, then checks the output total, the saved
 * total and every item's link. The other test sends only a Target and expects the plug-in's
 * rejection message. Each test builds its own context, so no state carries over between them.
 */
using System;
using System.Linq;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Xunit;
namespace BlogDemo
{
	public class AddInvoiceLineItemsPluginTests
	{
		[Fact]
		public void LinksLineItemsAndSavesTheirTotal()
		{
			var context = MiddlewareBuilder.New().AddCrud().UseCrud().SetLicense(FakeXrmEasyLicense.RPL_1_5).Build();
			var invoice = new Entity("new_invoice", Guid.NewGuid());
			// The third item has no amount. The expected total of 7 means the null amount adds
			// nothing and the already-linked item counts as well: 2 + 4 + 1 = 7.
			var passed = new[] { new Money(2), new Money(4), null }.Select(amount => new Entity("new_invoicelineitem", Guid.NewGuid()) { ["new_amount"] = amount }).ToList();
			// Seeds a fourth line item that already points at the invoice but is not passed as
			// input.
			context.Initialize(passed.Append(invoice).Append(new Entity("new_invoicelineitem", Guid.NewGuid()) { ["new_invoiceid"] = invoice.ToEntityReference(), ["new_amount"] = new Money(1) }));
			var pluginContext = context.GetDefaultPluginContext();
			pluginContext.InputParameters["Target"] = invoice.ToEntityReference();
			pluginContext.InputParameters["InvoiceLineItems"] = new EntityCollection(passed);
			context.ExecutePluginWith<AddInvoiceLineItemsPlugin>(pluginContext);
			Assert.Equal(7m, ((Money) pluginContext.OutputParameters["TotalAmount"]).Value);
			Assert.Equal(7m, context.CreateQuery("new_invoice").Single().GetAttributeValue<Money>("new_totalamount").Value);
			// Checks all four stored line items, including the one linked before the run, against
			// the invoice's id.
			Assert.All(context.CreateQuery("new_invoicelineitem"), x => Assert.Equal(invoice.Id, x.GetAttributeValue<EntityReference>("new_invoiceid").Id));
		}

		[Fact]
		public void ThrowsWithoutLineItems()
		{
			var context = MiddlewareBuilder.New().AddCrud().UseCrud().SetLicense(FakeXrmEasyLicense.RPL_1_5).Build();
			var pluginContext = context.GetDefaultPluginContext();
			pluginContext.InputParameters["Target"] = new EntityReference("new_invoice", Guid.NewGuid());
			var error = Assert.Throws<InvalidPluginExecutionException>(() => context.ExecutePluginWith<AddInvoiceLineItemsPlugin>(pluginContext));
			Assert.Equal("Invoice or Line Items are not present.", error.Message);
		}
	}
}
