/*
 * Converts cookies between System.Net.Cookie and the SerializableCookie form used for stored
 * sessions, and loads stored cookies into a CookieContainer or a single Cookie header string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AddonGateway.Core.Providers.Session;

namespace AddonGateway.Core.Utils;

public static class CookieHelper
{
    public static SerializableCookie ToSerializable(Cookie cookie)
    {
        // A Cookie.Expires of DateTime.MinValue marks a session cookie and is stored as null; an
        // empty path is stored as "/".
        return new SerializableCookie
        {
            Name = cookie.Name,
            Value = cookie.Value,
            Domain = cookie.Domain,
            Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path,
            Secure = cookie.Secure,
            HttpOnly = cookie.HttpOnly,
            Expires = cookie.Expires == DateTime.MinValue ? null : new DateTimeOffset(cookie.Expires)
        };
    }

    public static Cookie ToNetCookie(SerializableCookie sc)
    {
        var c = new Cookie(sc.Name, sc.Value, sc.Path, sc.Domain)
        {
            Secure = sc.Secure,
            HttpOnly = sc.HttpOnly
        };

        if (sc.Expires.HasValue)
        {
            // Taking .DateTime keeps the stored clock time and discards the offset.
            c.Expires = sc.Expires.Value.DateTime;
        }

        return c;
    }

    /// <summary>
    /// Rebuilds a CookieContainer populated with cookies loaded from JSON storage.
    /// </summary>
    public static void PopulateContainer(CookieContainer container, IEnumerable<SerializableCookie> cookies, string? baseUri = null)
    {
        Uri? uri = null;
        if (!string.IsNullOrEmpty(baseUri))
        {
            // An invalid or relative baseUri leaves uri null, so cookies are then added by their
            // own Domain.
            Uri.TryCreate(baseUri, UriKind.Absolute, out uri);
        }

        foreach (var sc in cookies)
        {
            try
            {
                var c = ToNetCookie(sc);
                if (uri is not null)
                {
                    // Adding against the URI lets a cookie with no Domain be accepted for that
                    // host.
                    container.Add(uri, c);
                }
                else if (!string.IsNullOrEmpty(sc.Domain))
                {
                    // Without a usable URI, cookies lacking a Domain are skipped, because
                    // Add(Cookie) needs a Domain.
                    container.Add(c);
                }
            }
            catch
            {
                // Skip malformed or expired cookies silently
            }
        }
    }

    /// <summary>
    /// Converts a collection of SerializableCookie objects to a standard HTTP Cookie header string.
    /// </summary>
    public static string FormatCookieHeader(IEnumerable<SerializableCookie> cookies)
    {
        // Names and values are written as stored, with no encoding and no filtering by domain,
        // path or expiry, e.g. a=1 and b=2 give "a=1; b=2"; an empty sequence gives an empty
        // string.
        return string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));
    }
}
