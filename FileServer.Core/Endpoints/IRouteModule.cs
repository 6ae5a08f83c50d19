/*
 * Defines the contract each route module implements: a name, description and order (default 100),
 * route mapping against a shared ServerContext, and self-description as EndpointDoc records
 * listing ParamDoc parameters.
 */
using Microsoft.AspNetCore.Routing;

namespace FileServer.Core.Endpoints;

/// <summary>
/// A self-contained group of HTTP handlers.
/// </summary>
public interface IRouteModule
{
    string Name { get; }

    string Description { get; }

    /// <summary>Order in the described surface.</summary>
    int Order => 100;

    void MapRoutes(IEndpointRouteBuilder routes, ServerContext context);

    IEnumerable<EndpointDoc> Describe();
}

/// <summary>
/// RequiresAuth defaults to true; optional parts default to null.
/// </summary>
public sealed record EndpointDoc(
    string Method,
    string Path,
    string Summary,
    bool RequiresAuth = true,
    IReadOnlyList<ParamDoc>? Parameters = null,
    string? ResponseExample = null,
    string? Notes = null);

public sealed record ParamDoc(string Name, string In, string Type, string Description, bool Required = false);
