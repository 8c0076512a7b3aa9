/*
 * Implements an authorization filter attribute. It admits a request only if some registered
 * receiver option has a matching scope, compared case-insensitively, and a key equal to the
 * X-API-KEY header. Otherwise it sets the result to 403 Forbidden, and keys are compared in fixed
 * time.
 */
using System.Security.Cryptography;
using System.Text;
using AsyncHandlerManager.HTTPProvider.Options;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace AsyncHandlerManager.HTTPProvider.Implementations;

[Authorize]
public class AsyncReceiver([NotNull] string scope) : Attribute, IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // A missing header yields null and therefore a 403. SingleOrDefault throws if the header
        // carries more than one value.
        var providedKey = context.HttpContext.Request.Headers?.FirstOrDefault(h =>
                h.Key.Equals("X-API-KEY", StringComparison.InvariantCultureIgnoreCase))
            .Value.SingleOrDefault();

        // All over an empty sequence is true, so with no registered receiver options every request
        // is rejected.
        if (context.HttpContext.RequestServices.GetServices<AsyncReceiverOptions>()
            .All(option => !string.Equals(option.Scope, scope, StringComparison.InvariantCultureIgnoreCase) ||
                           providedKey is null ||
                           !KeyMatches(providedKey, option.Key)))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }

    private static bool KeyMatches(string provided, string expected)
    {
        if (provided is null || expected is null)
            return false;

        // Unequal lengths return false. Equal-length byte arrays are compared without exiting
        // early at the first difference.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(provided),
            Encoding.UTF8.GetBytes(expected));
    }
}
