/*
 * Builds one invoice for a work order from its used product and service lines. CreateForWorkOrder
 * returns early when an invoice already points at the work order or nothing is billable. Otherwise
 * it creates the invoice header, then one detail line per billable row, numbered from 1.
 * BillableLines fetches rows through UsedLines and shapes each one with Line. LocalDate turns the
 * completion time into the posting user's calendar day. All reads and writes go through the user's
 * service; only the user settings lookup and the time conversion use the system service.
 */
namespace OpenFieldService.Plugins.Logic
{
	using System;
	using System.Collections.Generic;
	using Microsoft.Xrm.Sdk;
	using Microsoft.Xrm.Sdk.Query;

	/// <summary>
	/// Invoice for a work order, at the moment it closes.
	///
	/// Its lines are the products and services the tech used, at what they cost.
	/// </summary>
	public sealed class Invoices
	{
		/// <summary>Runs as the calling user.</summary>
		readonly IOrganizationService _userService;
		/// <summary>The timezone conversion isn't something the caller's roles should decide.</summary>
		readonly IOrganizationService _systemService;

		public Invoices(IOrganizationService userService, IOrganizationService systemService)
		{
			_userService = userService;
			_systemService = systemService;
		}

		/// <returns>The new invoice, or null when the work order already has one or there's nothing to bill.</returns>
		public Guid? CreateForWorkOrder(Guid workOrderId, Guid postingUserId)
		{
			// Any invoice already linked to the work order makes the call return null, so a
			// repeated call doesn't create a second invoice.
			var existing = new QueryExpression("ofs_invoice")
			{
				ColumnSet = new ColumnSet(false), // only the count is used below
				TopCount = 1,
			};
			existing.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);

			if (_userService.RetrieveMultiple(existing).Entities.Count > 0)
				return null;

			var wo = _userService.Retrieve("ofs_workorder", workOrderId,
				new ColumnSet(
					"ofs_name",
					"ofs_billingaccount",
					"ofs_serviceaccount",
					"ofs_completedon"));

			// Only lines marked as used are billed.
			var lines = BillableLines(workOrderId);
			// The header is created only after billable lines are found, so this path never
			// creates an invoice without lines.
			if (lines.Count == 0)
				return null;

			var invoice = new Entity("ofs_invoice")
			{
				["ofs_name"] = wo.GetAttributeValue<string>("ofs_name"),
				["ofs_workorder"] = wo.ToEntityReference(),
				// The billing account when there is one, else the service account.
				["ofs_customerid"] =
					wo.GetAttributeValue<EntityReference>("ofs_billingaccount") ??
					wo.GetAttributeValue<EntityReference>("ofs_serviceaccount"),
			};

			// A work order without a completion date gives an invoice without a delivery date.
			if (wo.GetAttributeValue<DateTime?>("ofs_completedon") is DateTime done)
				invoice["ofs_datedelivered"] = LocalDate(done, postingUserId);

			// The header is created first because each line needs its id.
			var invoiceId = _userService.Create(invoice);

			// Numbering follows list order: all product lines first, then all service lines, each
			// group in line order.
			int line = 1;
			foreach (var l in lines)
			{
				l["ofs_invoiceid"] =
					new EntityReference("ofs_invoice", invoiceId);
				l["ofs_lineitemnumber"] = line++;
				_userService.Create(l);
			}

			return invoiceId;
		}

		// ----------------------------------------------------------------
		// One invoice line per code the tech used.
		// ReSharper disable StringLiteralTypo
		// ----------------------------------------------------------------

		/// <summary>
		/// The used product and service lines, in the work order's line order.
		/// Lines with nothing to bill are skipped.
		/// </summary>
		List<Entity> BillableLines(Guid workOrderId)
		{
			var lines = new List<Entity>();

			foreach (var wp in UsedLines(
				"ofs_workorderproduct",
				workOrderId,
				"ofs_product", "ofs_unit", "ofs_name", "ofs_description",
				"ofs_quantity",
				"ofs_qtytobill",
				"ofs_unitamount",
				"ofs_discountpercent"))
			{
				// ofs_qtytobill overrides ofs_quantity whenever it has a value, even zero, so a
				// zero quantity to bill skips the line; when both are empty the line is skipped as
				// well.
				decimal qty = wp.GetAttributeValue<decimal?>("ofs_qtytobill")
					?? wp.GetAttributeValue<decimal?>("ofs_quantity")
					?? 0m;
				if (qty == 0m) continue;

				lines.Add(Line(wp, "ofs_product", qty));
			}

			foreach (var ws in UsedLines(
				"ofs_workorderservice",
				workOrderId,
				"ofs_service", "ofs_unit", "ofs_name", "ofs_description",
				"ofs_duration",
				"ofs_durationtobill",
				"ofs_unitamount",
				"ofs_discountpercent"))
			{
				int minutes = ws.GetAttributeValue<int?>("ofs_durationtobill")
					?? ws.GetAttributeValue<int?>("ofs_duration")
					?? 0;
				// Minutes to bill override the recorded duration in the same way. For example, 90
				// minutes bill as 1.5 hours and 20 minutes as 0.33333, rounded to five decimals.
				if (minutes == 0) continue;

				// Bill the time in hours.
				lines.Add(Line(ws, "ofs_service",
					Math.Round(minutes / 60m, 5)));
			}

			return lines;
		}

		/// <summary>
		/// Returns only rows for the work order with ofs_linestatus 583120001 and statecode 0,
		/// sorted by ofs_lineorder, then by creation time, so rows with equal line order keep their
		/// creation order.
		/// </summary>
		IEnumerable<Entity> UsedLines(string table, Guid workOrderId, params string[] columns)
		{
			var query = new QueryExpression(table)
			{
				ColumnSet = new ColumnSet(columns),
			};
			query.Criteria.AddCondition(
				"ofs_workorder", ConditionOperator.Equal, workOrderId);
			query.Criteria.AddCondition(
				"ofs_linestatus", ConditionOperator.Equal,
				583120001);
			query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
			query.AddOrder("ofs_lineorder", OrderType.Ascending);
			query.AddOrder("createdon", OrderType.Ascending);

			return _userService.RetrieveMultiple(query).Entities;
		}

		/// <summary>
		/// Copies the product or service reference, unit, name and description from a work-order
		/// row into a new invoice detail; price and discount are set only when the row has a unit
		/// amount.
		/// </summary>
		static Entity Line(Entity source, string productColumn, decimal quantity)
		{
			var unitAmount = source.GetAttributeValue<Money>("ofs_unitamount");
			decimal discount = source.GetAttributeValue<decimal?>(
				"ofs_discountpercent") ?? 0m;

			var line = new Entity("ofs_invoicedetail")
			{
				["ofs_productid"] =
					source.GetAttributeValue<EntityReference>(productColumn),
				// Keep the unit, since rates are per unit too.
				["ofs_uomid"] =
					source.GetAttributeValue<EntityReference>("ofs_unit"),
				// The product's name, else the line's own name.
				["ofs_invoicedetailname"] =
					source.GetAttributeValue<EntityReference>(productColumn)?.Name
					?? source.GetAttributeValue<string>("ofs_name"),
				["ofs_description"] =
					source.GetAttributeValue<string>("ofs_description")
					?? source.GetAttributeValue<string>("ofs_name"),
				["ofs_quantity"] = quantity,
			};

			if (unitAmount != null)
			{
				line["ofs_priceperunit"] = new Money(unitAmount.Value);
				// The discount percentage becomes an amount for the whole line, rounded to two
				// decimals: unit 80, quantity 1.5 and 10 percent give 80 × 1.5 × 10 / 100 = 12.00.
				line["ofs_manualdiscountamount"] =
					new Money(Math.Round(unitAmount.Value * quantity * discount / 100m, 2));
			}

			// ReSharper restore StringLiteralTypo
			return line;
		}

		/// <summary>The date as the posting user's clock reads it.</summary>
		DateTime LocalDate(DateTime utc, Guid userId)
		{
			// A missing settings row or an empty zone code leaves the UTC calendar date. Otherwise the
			// platform converts the full UTC instant, so a completion late or early in the UTC day can
			// land on the previous or next local day. Only the date part is kept, marked Unspecified.
			var zones = new TimeZones(_systemService);
			return DateTime.SpecifyKind(zones.ToLocal(utc, zones.UserZone(userId)).Date, DateTimeKind.Unspecified);
		}

	}
}
