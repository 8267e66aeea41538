/*
 * Sets lengths and nullability for the order table's text columns, where only Code, at up to 50
 * characters, is required.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class SkroutzOrderEntityBuilder : NopEntityBuilder<SkroutzOrder>
{
  /// <summary>
  /// State is limited to 30 characters and PaymentMethod to 100, while LastError holds up to 4000.
  /// </summary>
  public override void MapEntity(CreateTableExpressionBuilder table) => table
    .WithColumn(nameof(SkroutzOrder.Code)).AsString(50).NotNullable()
    .WithColumn(nameof(SkroutzOrder.State)).AsString(30).Nullable()
    .WithColumn(nameof(SkroutzOrder.PaymentMethod)).AsString(100).Nullable()
    .WithColumn(nameof(SkroutzOrder.LastError)).AsString(4000).Nullable();
}
