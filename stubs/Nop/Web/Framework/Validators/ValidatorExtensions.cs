// Stand-in for nopCommerce: FluentValidation rule helpers; written from the plugin's calls.
using System.Net.Mail;
using FluentValidation;

namespace Nop.Web.Framework.Validators;

public static class ValidatorExtensions
{
    /// <summary>
    /// Valid e-mail address; an empty value passes (as FluentValidation's own validators do).
    /// </summary>
    public static IRuleBuilderOptions<TModel, string> IsEmailAddress<TModel>(this IRuleBuilder<TModel, string> ruleBuilder)
        => ruleBuilder.Must(email => string.IsNullOrEmpty(email)
            || MailAddress.TryCreate(email, out var address) && address.Address == email.Trim());

    /// <summary>
    /// Message from a pending resource lookup, formatted with the arguments when any are given.
    /// </summary>
    public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(
        this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> message, params object[] args)
    {
        var text = message.GetAwaiter().GetResult();
        return rule.WithMessage(args.Length > 0 ? string.Format(text, args) : text);
    }
}
