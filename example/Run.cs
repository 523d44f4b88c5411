// Stands in for the Dataverse host: FakeXrmEasy runs the plug-in in memory.
#:package FakeXrmEasy.v9@3.6.0
#:project ../src/BlogDemo
#:property PublishAot=false
using System;
using System.Linq;
using BlogDemo;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;

var context = MiddlewareBuilder.New().AddCrud().UseCrud().SetLicense(FakeXrmEasyLicense.RPL_1_5).Build();
var invoice = new Entity("new_invoice", Guid.NewGuid());
// Each command-line argument is parsed as a decimal and becomes one line item with that amount. A
// non-numeric argument makes decimal.Parse throw before the plug-in runs.
var lineItems = args.Select(amount => new Entity("new_invoicelineitem", Guid.NewGuid()) { ["new_amount"] = new Money(decimal.Parse(amount)) }).ToList();
// Seeds the line items and the invoice so the plug-in can read and update them.
context.Initialize(lineItems.Append(invoice));
var pluginContext = context.GetDefaultPluginContext();
pluginContext.InputParameters["Target"] = invoice.ToEntityReference();
// With no arguments, InvoiceLineItems stays unset, so the run takes the plug-in's rejection path.
if (args.Length > 0)
{
	pluginContext.InputParameters["InvoiceLineItems"] = new EntityCollection(lineItems);
}
try
{
	context.ExecutePluginWith<AddInvoiceLineItemsPlugin>(pluginContext);
	// Prints the returned output parameter and then the total saved on the stored invoice, so the
	// two values can be compared.
	Console.WriteLine("TotalAmount: " + ((Money) pluginContext.OutputParameters["TotalAmount"]).Value);
	Console.WriteLine("new_totalamount: " + context.CreateQuery("new_invoice").Single().GetAttributeValue<Money>("new_totalamount").Value);
}
catch (InvalidPluginExecutionException e)
{
	// Only the plug-in's own rejection is caught here; any other exception still propagates.
	Console.WriteLine(e.Message);
}
