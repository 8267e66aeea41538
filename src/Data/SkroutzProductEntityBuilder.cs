/*
 * Fixes the product table's text columns: UniqueId is required at up to 200 characters, while
 * BatchId (50) and LastError (4000) may be null.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class SkroutzProductEntityBuilder : NopEntityBuilder<SkroutzProduct>
{
  public override void MapEntity(CreateTableExpressionBuilder table) => table
    .WithColumn(nameof(SkroutzProduct.UniqueId)).AsString(200).NotNullable()
    .WithColumn(nameof(SkroutzProduct.BatchId)).AsString(50).Nullable()
    .WithColumn(nameof(SkroutzProduct.LastError)).AsString(4000).Nullable();
}
