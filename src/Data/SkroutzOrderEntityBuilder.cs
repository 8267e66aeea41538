using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class SkroutzOrderEntityBuilder : NopEntityBuilder<SkroutzOrder>
{
  public override void MapEntity(CreateTableExpressionBuilder table) => table
    .WithColumn(nameof(SkroutzOrder.SkroutzCode)).AsString(50).NotNullable()
    .WithColumn(nameof(SkroutzOrder.SkroutzState)).AsString(30).Nullable()
    .WithColumn(nameof(SkroutzOrder.RetailStatus)).AsString(20).Nullable()
    .WithColumn(nameof(SkroutzOrder.ConfirmState)).AsString(30).Nullable()
    .WithColumn(nameof(SkroutzOrder.PaymentMethod)).AsString(100).Nullable()
    .WithColumn(nameof(SkroutzOrder.Note)).AsString(1000).Nullable()
    .WithColumn(nameof(SkroutzOrder.CustomerName)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzOrder.CustomerEmail)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzOrder.CustomerPhone)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzOrder.LastError)).AsString(4000).Nullable();
}
