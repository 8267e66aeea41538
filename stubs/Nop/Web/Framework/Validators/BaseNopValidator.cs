// Stand-in for nopCommerce: the base FluentValidation validator of the admin models; written from the plugin's calls.
using FluentValidation;

namespace Nop.Web.Framework.Validators;

public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>;
