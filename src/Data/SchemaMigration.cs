/*
 * Installation migration that creates six plugin tables and their indexes, and drops the tables
 * again on rollback. Up creates each missing table from its entity mapping, then adds indexes
 * through AddIndex, which skips any index name already present, so running Up again over a partly
 * installed schema adds only what is missing. Down deletes the tables in the reverse of their
 * creation order.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;

/// <summary>
/// Creates the Skroutz custom tables and their indexes. Tables are built with
/// <c>TableFor&lt;T&gt;()</c> from the entity metadata; everything is guarded
/// with <c>Exists()</c>.
/// </summary>
[NopMigration("2026/10/13 10:00:00:0000000", "MelveVo.SkroutzMarketplace base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// These names must match the table names the entity mapping gives TableFor&lt;T&gt;, because
    /// the existence checks and every index target these constants while the tables themselves are
    /// created from entity metadata.
    /// </summary>
    public const string AccountTableName = "ZENDATRA_SkroutzMarketplace_Account";
    public const string ProductTableName = "ZENDATRA_SkroutzMarketplace_Product";
    public const string OrderTableName = "ZENDATRA_SkroutzMarketplace_Order";
    public const string OrderItemTableName = "ZENDATRA_SkroutzMarketplace_OrderItem";
    public const string WebhookEventTableName = "ZENDATRA_SkroutzMarketplace_WebhookEvent";
    public const string LogTableName = "ZENDATRA_SkroutzMarketplace_Log";

    /// <summary>
    /// Columns are added ascending in the order passed, so the first column leads the composite
    /// key. The existence check compares the index name only, so an existing index with that name
    /// but other columns is left unchanged.
    /// </summary>
    private void AddIndex(string table, string indexName, bool unique, params string[] columns)
    {
        if (Schema.Table(table).Index(indexName).Exists())
            return;

        var create = Create.Index(indexName).OnTable(table);
        foreach (var column in columns)
            create.OnColumn(column).Ascending();

        // Both branches create non-clustered indexes; the unique flag adds only the uniqueness
        // constraint, with WithOptions called again to chain NonClustered after Unique.
        if (unique)
            create.WithOptions().Unique().WithOptions().NonClustered();
        else
            create.WithOptions().NonClustered();
    }

    public override void Up()
    {
        // Each table counts as present when its Id column exists; a table without an Id column
        // would be treated as missing and created again.
        if (!Schema.Table(AccountTableName).Column(nameof(SkroutzAccount.Id)).Exists())
            Create.TableFor<SkroutzAccount>();

        if (!Schema.Table(ProductTableName).Column(nameof(SkroutzProduct.Id)).Exists())
            Create.TableFor<SkroutzProduct>();

        if (!Schema.Table(OrderTableName).Column(nameof(SkroutzOrder.Id)).Exists())
            Create.TableFor<SkroutzOrder>();

        if (!Schema.Table(OrderItemTableName).Column(nameof(SkroutzOrderItem.Id)).Exists())
            Create.TableFor<SkroutzOrderItem>();

        if (!Schema.Table(WebhookEventTableName).Column(nameof(SkroutzWebhookEvent.Id)).Exists())
            Create.TableFor<SkroutzWebhookEvent>();

        if (!Schema.Table(LogTableName).Column(nameof(SkroutzLog.Id)).Exists())
            Create.TableFor<SkroutzLog>();

        // Product indexes.
        AddIndex(ProductTableName, "IX_ZENDATRA_SkroutzMarketplace_Product_AccountId_ProductId",
            true, nameof(SkroutzProduct.AccountId), nameof(SkroutzProduct.ProductId));
        // Together with the unique AccountId and ProductId pair above, this allows each ProductId
        // and each UniqueId at most once per account, while the same product may appear under
        // different accounts.
        AddIndex(ProductTableName, "IX_ZENDATRA_SkroutzMarketplace_Product_AccountId_UniqueId",
            true, nameof(SkroutzProduct.AccountId), nameof(SkroutzProduct.UniqueId));
        AddIndex(ProductTableName, "IX_ZENDATRA_SkroutzMarketplace_Product_AccountId_StatusId",
            false, nameof(SkroutzProduct.AccountId), nameof(SkroutzProduct.StatusId));
        AddIndex(ProductTableName, "IX_ZENDATRA_SkroutzMarketplace_Product_ProductId",
            false, nameof(SkroutzProduct.ProductId));
        AddIndex(ProductTableName, "IX_ZENDATRA_SkroutzMarketplace_Product_BatchId",
            false, nameof(SkroutzProduct.BatchId));

        // Order indexes.
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_Code",
            true, nameof(SkroutzOrder.Code));
        // Unlike the product keys, Code is unique across the whole table, because the unique index
        // has no AccountId column.
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_OrderId",
            false, nameof(SkroutzOrder.OrderId));
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_AccountId_ImportStatusId",
            false, nameof(SkroutzOrder.AccountId), nameof(SkroutzOrder.ImportStatusId));
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_AccountId_ShipmentStatusId",
            false, nameof(SkroutzOrder.AccountId), nameof(SkroutzOrder.ShipmentStatusId));
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_AccountId_InvoiceStatusId",
            false, nameof(SkroutzOrder.AccountId), nameof(SkroutzOrder.InvoiceStatusId));
        AddIndex(OrderTableName, "IX_ZENDATRA_SkroutzMarketplace_Order_LastCheckedUtc",
            false, nameof(SkroutzOrder.LastCheckedUtc));

        // Order item indexes.
        AddIndex(OrderItemTableName, "IX_ZENDATRA_SkroutzMarketplace_OrderItem_SkroutzOrderId",
            false, nameof(SkroutzOrderItem.SkroutzOrderId));
        AddIndex(OrderItemTableName, "IX_ZENDATRA_SkroutzMarketplace_OrderItem_OrderItemId",
            false, nameof(SkroutzOrderItem.OrderItemId));

        // Webhook event indexes.
        AddIndex(WebhookEventTableName, "IX_ZENDATRA_SkroutzMarketplace_WebhookEvent_StatusId_ReceivedOnUtc",
            false, nameof(SkroutzWebhookEvent.StatusId), nameof(SkroutzWebhookEvent.ReceivedOnUtc));
        // Webhook Code is not unique, so many received events may share one code.
        AddIndex(WebhookEventTableName, "IX_ZENDATRA_SkroutzMarketplace_WebhookEvent_Code",
            false, nameof(SkroutzWebhookEvent.Code));
        AddIndex(WebhookEventTableName, "IX_ZENDATRA_SkroutzMarketplace_WebhookEvent_ReceivedOnUtc",
            false, nameof(SkroutzWebhookEvent.ReceivedOnUtc));

        // Log indexes. The CreatedOnUtc index is descending.
        if (!Schema.Table(LogTableName).Index("IX_ZENDATRA_SkroutzMarketplace_Log_CreatedOnUtc").Exists())
        {
            // Built here rather than through AddIndex because AddIndex only creates ascending
            // columns; the column is named by a string literal rather than nameof.
            Create.Index("IX_ZENDATRA_SkroutzMarketplace_Log_CreatedOnUtc")
                .OnTable(LogTableName)
                .OnColumn("CreatedOnUtc").Descending()
                .WithOptions().NonClustered();
        }
        AddIndex(LogTableName, "IX_ZENDATRA_SkroutzMarketplace_Log_OrderId",
            false, nameof(SkroutzLog.OrderId));
        AddIndex(LogTableName, "IX_ZENDATRA_SkroutzMarketplace_Log_ProductId",
            false, nameof(SkroutzLog.ProductId));
    }

    public override void Down()
    {
        // Child tables come first: order items before orders, and everything before accounts.
        foreach (var table in new[]
        {
            LogTableName, WebhookEventTableName, OrderItemTableName,
            OrderTableName, ProductTableName, AccountTableName
        })
        {
            // Uses the same Id column probe as Up, so Down skips tables that are already gone and
            // can run more than once.
            if (Schema.Table(table).Column("Id").Exists())
                Delete.Table(table);
        }
    }
}
