/*
 * Declares the account table's string columns. Name is required and capped at 400 characters,
 * while WebhookToken (100) and ApiBaseUrl (250) may be null; other properties are left to the
 * framework's default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class SkroutzAccountEntityBuilder : NopEntityBuilder<SkroutzAccount>
{
  public override void MapEntity(CreateTableExpressionBuilder table) => table
    .WithColumn(nameof(SkroutzAccount.Name)).AsString(400).NotNullable()
    .WithColumn(nameof(SkroutzAccount.WebhookToken)).AsString(100).Nullable()
    .WithColumn(nameof(SkroutzAccount.ApiBaseUrl)).AsString(250).Nullable();
}
