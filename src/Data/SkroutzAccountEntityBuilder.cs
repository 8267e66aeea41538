using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class SkroutzAccountEntityBuilder : NopEntityBuilder<SkroutzAccount>
{
  public override void MapEntity(CreateTableExpressionBuilder table) => table
    .WithColumn(nameof(SkroutzAccount.Name)).AsString(400).NotNullable()
    .WithColumn(nameof(SkroutzAccount.AuthJson)).AsString(200).Nullable()
    .WithColumn(nameof(SkroutzAccount.ClientIdProtected)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzAccount.ClientSecretProtected)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzAccount.Scopes)).AsString(200).Nullable()
    .WithColumn(nameof(SkroutzAccount.AccessTokenProtected)).AsString(64).Nullable()
    .WithColumn(nameof(SkroutzAccount.RefreshTokenProtected)).AsString(64).Nullable()
    .WithColumn(nameof(SkroutzAccount.WebhookSecretProtected)).AsString(400).Nullable()
    .WithColumn(nameof(SkroutzAccount.WebhookToken)).AsString(100).Nullable()
    .WithColumn(nameof(SkroutzAccount.ApiBase)).AsString(250).Nullable()
    .WithColumn(nameof(SkroutzAccount.AuthBase)).AsString(60).Nullable()
    .WithColumn(nameof(SkroutzAccount.DefaultCurrency)).AsString(60).Nullable()
    .WithColumn(nameof(SkroutzAccount.VatRatePresets)).AsString(50).Nullable()
    .WithColumn(nameof(SkroutzAccount.AllowedIpRanges)).AsString(255).Nullable()
    .WithColumn(nameof(SkroutzAccount.EnabledText)).AsString(30).Nullable();
}
