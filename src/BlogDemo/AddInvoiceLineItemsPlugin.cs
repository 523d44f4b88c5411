/*
 * Handles a custom action: it reads an invoice reference and a collection of line items from the
 * input parameters, points each matching line item at the invoice, and sums the non-null amounts
 * of every line item now on that invoice. It then saves that sum on the invoice and returns it as
 * an output parameter. The sum must come after the link updates, or it would miss the items just
 * linked.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;
namespace BlogDemo
{
	public class AddInvoiceLineItemsPlugin : IPlugin
	{
		public void Execute(IServiceProvider serviceProvider)
		{
			IPluginExecutionContext pluginContext = (IPluginExecutionContext) serviceProvider.GetService(typeof (IPluginExecutionContext));

			var serviceFactory = (IOrganizationServiceFactory) serviceProvider.GetService(typeof (IOrganizationServiceFactory));
			// Queries and updates run as the calling user.
			var service = serviceFactory.CreateOrganizationService(pluginContext.UserId);

			//My Custom Action brings a parameters and I m reading those values as follows.

			if (!(pluginContext.InputParameters.TryGetValue("Target", out object invoiceObj) &&
			      pluginContext.InputParameters.TryGetValue("InvoiceLineItems", out object invoiceLineItemsObj)))
			{
				// Raised when either parameter is missing.
				throw new InvalidPluginExecutionException("Invoice or Line Items are not present.");
			}
			var invoice = invoiceObj as EntityReference;
			var invoiceLineItems = invoiceLineItemsObj as EntityCollection;

			//Updating the Invoice in Line Items
			var lineItemsToLink = service.RetrieveMultiple(new QueryExpression("new_invoicelineitem")
			{
				Criteria = new FilterExpression()
				{
					Conditions =
					{
						new ConditionExpression("new_invoicelineitemid", ConditionOperator.In, invoiceLineItems.Entities.Select(x=>x.Id).ToArray())
					}
				}
			}).Entities;

			// Only ids that the query found get updated, each with its own call.
			lineItemsToLink.Select(x =>
			{
				// A new entity holding just the id means only the lookup set below is written.
				var invoiceLine = new Entity("new_invoicelineitem", x.Id);
				invoiceLine.Attributes["new_invoiceid"] = invoice;
				return invoiceLine;
			}).ToList().ForEach(service.Update);

			//Calculating Total
			var totalAmount = new Money(service.RetrieveMultiple(new QueryExpression("new_invoicelineitem")
			{
				ColumnSet = new ColumnSet("new_amount"),
				Criteria = new FilterExpression()
				{
					Conditions =
					{
						new ConditionExpression("new_invoiceid", ConditionOperator.Equal, invoice.Id),
						new ConditionExpression("new_amount", ConditionOperator.NotNull)
					}
				}
			}).Entities.Sum(x => x.GetAttributeValue<Money>("new_amount").Value));

			//Saving the total on the Invoice
			service.Update(new Entity(invoice.LogicalName, invoice.Id) { ["new_totalamount"] = totalAmount });

			//Outputting the message in output Parameters
			pluginContext.OutputParameters.Add("TotalAmount",totalAmount);
		}
	}
}
