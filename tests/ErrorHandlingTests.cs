/*
 * Runs the library end to end on an in-memory test server. Each test starts a host through
 * StartAsync, maps endpoints that throw, sends requests with the test client and parses the JSON
 * body with ReadAsync. TestMapper, TestEnricher and HostFactory play host extensions registered
 * before the library, and the tests check they take effect. The tests cover business and
 * unexpected errors, message culture and fallback, mapper order and unwrapping, enrichers,
 * failures while writing, aborted requests and the error code format.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LORVAFEN.ErrorHandling.AspNetCore.Tests;

/// <summary>
/// The host catalogue of the tests: TestMessages.resx and TestMessages.de.resx.
/// </summary>
public sealed class TestMessages;

/// <summary>
/// Drives the library through a test host, set up the way a host app sets it up.
/// </summary>
public sealed class ErrorHandlingTests
{
    /// <summary>
    /// Expected text when neither the code nor the status has a message, as for every unexpected
    /// error and the 418 case below.
    /// </summary>
    private const string GenericMessage = "A system error occurred. Please try again later.";

    /// <summary>
    /// Empty argument set shared by several ErrorInfo values; the validation test expects an empty
    /// set to be written as a JSON null data member.
    /// </summary>
    private static readonly Dictionary<string, object?> s_noData = new();

    /// <summary>
    /// Fixed value, so the test can find the same guid both in data and inside the formatted
    /// message.
    /// </summary>
    private static readonly Guid s_customerId = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    // Business errors

    [Fact]
    public async Task BusinessException_AnswersWithItsCodeArgumentsAndLocalizedMessage()
    {
        await using var app = await StartAsync(app => app.MapPost("/orders/{id:int}/cancel", (int id) =>
        {
            // The arguments are keyed in PascalCase, but the assertions read them as orderId and
            // customerId, so data keys are camel-cased. The route value 7 is also formatted into
            // the catalogue text.
            throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["OrderId"] = id, ["CustomerId"] = s_customerId });
        }));

        var response = await app.GetTestClient().PostAsync("/orders/7/cancel", null);
        var body = await ReadAsync(response);

        // A BusinessException answers 422 with a problem+json body.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("Orders.Order:00001", body.GetProperty("code").GetString());
        Assert.Equal(7, body.GetProperty("data").GetProperty("orderId").GetInt32());
        Assert.Equal(s_customerId, body.GetProperty("data").GetProperty("customerId").GetGuid());
        Assert.Equal($"Order 7 of customer {s_customerId} cannot be cancelled.", body.GetProperty("message").GetString());
        Assert.Equal("https://www.rfc-editor.org/rfc/rfc9110#section-15.5.21", body.GetProperty("type").GetString());
        // trace_id changes per request, so only its presence is checked.
        Assert.False(string.IsNullOrEmpty(body.GetProperty("trace_id").GetString()));
    }

    [Fact]
    public async Task BusinessException_WithKeysDifferingOnlyByCase_KeepsItsOwnError()
    {
        await using var app = await StartAsync(app => app.MapGet("/", () =>
        {
            // Both keys become id after camel-casing. The answer must still be this business
            // error, and the expected 2 is the value of the lower-case entry.
            throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["Id"] = 1, ["id"] = 2 });
        }));

        var response = await app.GetTestClient().GetAsync("/");
        var body = await ReadAsync(response);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Equal("Orders.Order:00001", body.GetProperty("code").GetString());
        // Checks that the colliding keys yield one id member rather than a different error.
        Assert.Equal(2, body.GetProperty("data").GetProperty("id").GetInt32());
    }

    [Theory]
    [InlineData("/known", "Bestellung 7 des Kunden {customerId} kann nicht storniert werden.")]
    [InlineData("/unknown", "The request could not be processed.")]
    [InlineData("/unknown-status", GenericMessage)]
    public async Task Message_FollowsTheRequestCultureThenFallsBack(string path, string expected)
    {
        // With Accept-Language de, /known finds the German text, whose {customerId} stays literal
        // because no such argument is passed. /unknown has no catalogue entry and falls back to an
        // English text. /unknown-status maps to 418, which has no text at all, so the generic
        // message is expected.
        await using var app = await StartAsync(
            app =>
            {
                app.MapGet("/known", () => { throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["orderId"] = 7 }); });
                app.MapGet("/unknown", () => { throw new BusinessException("Orders.Order:00099"); });
                app.MapGet("/unknown-status", () => { throw new TimeoutException(); });
            },
            services: services => services.AddSingleton<IExceptionErrorMapper>(
                new TestMapper(0, typeof(TimeoutException), new ErrorInfo("Orders.Order:00098", s_noData, 418))));
        var client = app.GetTestClient();
        // Request localization in StartAsync supports de, so this header switches the culture for
        // the whole request.
        client.DefaultRequestHeaders.Add("Accept-Language", "de");

        var body = await ReadAsync(await client.GetAsync(path));

        Assert.Equal(expected, body.GetProperty("message").GetString());
    }

    // Unexpected errors

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UnexpectedException_AnswersWithTheGenericError(bool includeDetails)
    {
        await using var app = await StartAsync(
            app => app.MapGet("/", () => { throw new InvalidOperationException("boom"); }),
            options =>
            {
                // Options replace the default unexpected code and set the instance member; the
                // exception's own message never reaches the message member.
                options.UnexpectedErrorCode = "Shop.Http:00500";
                options.IncludeExceptionDetails = includeDetails;
                options.Instance = "/shop";
            });

        var response = await app.GetTestClient().GetAsync("/");
        var body = await ReadAsync(response);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Shop.Http:00500", body.GetProperty("code").GetString());
        Assert.Equal(GenericMessage, body.GetProperty("message").GetString());
        Assert.Equal("/shop", body.GetProperty("instance").GetString());
        // The exception member, holding the original message, is written only when
        // IncludeExceptionDetails is true.
        Assert.Equal(includeDetails, body.TryGetProperty("exception", out var details));
        Assert.Equal(includeDetails ? "boom" : null, includeDetails ? details.GetProperty("message").GetString() : null);
    }

    // Host mappers

    [Theory]
    [InlineData("/business", "Test.Second:00001")]
    [InlineData("/wrapped", "Test.Timeout:00001")]
    [InlineData("/aggregate", "Test.Timeout:00001")]
    [InlineData("/aggregate-many", "Common.Http:00500")]
    public async Task HostMappers_AreTriedByOrderOnEachUnwrappedLevel(string path, string expectedCode)
    {
        // Two mappers claim BusinessException, and /business expects Test.Second, so the mapper
        // with Order 5 wins over the one with 10. Host mappers also win over the built-in business
        // code. /wrapped matches through InnerException, and /aggregate matches through nested
        // single-item AggregateExceptions. /aggregate-many has two inner exceptions, is not
        // unwrapped and falls to the default unexpected code.
        await using var app = await StartAsync(
            app =>
            {
                app.MapGet("/business", () => { throw new BusinessException("Orders.Order:00001"); });
                app.MapGet("/wrapped", () => { throw new InvalidOperationException("outer", new TimeoutException()); });
                app.MapGet("/aggregate", () => { throw new AggregateException(new AggregateException(new TimeoutException())); });
                app.MapGet("/aggregate-many", () => { throw new AggregateException(new TimeoutException(), new TimeoutException()); });
            },
            services: services => services
                .AddSingleton<IExceptionErrorMapper>(new TestMapper(10, typeof(BusinessException), new ErrorInfo("Test.First:00001", s_noData)))
                .AddSingleton<IExceptionErrorMapper>(new TestMapper(5, typeof(BusinessException), new ErrorInfo("Test.Second:00001", s_noData)))
                .AddSingleton<IExceptionErrorMapper>(new TestMapper(0, typeof(TimeoutException), new ErrorInfo("Test.Timeout:00001", s_noData))));

        var body = await ReadAsync(await app.GetTestClient().GetAsync(path));

        Assert.Equal(expectedCode, body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task HostMapper_StatusHeadersAndValidationErrorsReachTheResponse()
    {
        // Mapper result with a 409 status, an extra header and three validation items that test
        // message lookup per item.
        var info = new ErrorInfo("Orders.Order:00097", s_noData, StatusCodes.Status409Conflict)
        {
            Headers = new Dictionary<string, string> { ["Retry-After"] = "5" },
            ValidationErrors =
            [
                new ValidationErrorInfo("quantity", "Orders.Order:00002", new Dictionary<string, object?> { ["min"] = 1 }),
                new ValidationErrorInfo("note", "Note.TooLong", s_noData) { FallbackMessage = "Note is too long." },
                new ValidationErrorInfo("size", "Orders.Order:00002", s_noData)
            ]
        };
        await using var app = await StartAsync(
            app => app.MapGet("/", () => { throw new TimeoutException(); }),
            services: services => services.AddSingleton<IExceptionErrorMapper>(new TestMapper(0, typeof(TimeoutException), info)));

        var response = await app.GetTestClient().GetAsync("/");
        var items = (await ReadAsync(response)).GetProperty("validationErrors");

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        // Headers from ErrorInfo are copied onto the response.
        Assert.Equal("5", Assert.Single(response.Headers.GetValues("Retry-After")));
        // The first item's message is formatted from its own data, min = 1.
        Assert.Equal("Quantity must be at least 1.", items[0].GetProperty("message").GetString());
        Assert.Equal(1, items[0].GetProperty("data").GetProperty("min").GetInt32());
        // Note.TooLong has no catalogue text, so its FallbackMessage is used.
        Assert.Equal("Note is too long.", items[1].GetProperty("message").GetString());
        // With no arguments the placeholder stays unformatted, and the empty data set is written
        // as null.
        Assert.Equal("Quantity must be at least {min}.", items[2].GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Null, items[2].GetProperty("data").ValueKind);
    }

    // Enrichers, the exception handler and failures

    [Fact]
    public async Task HostEnricher_AddsAMemberToTheBody()
    {
        await using var app = await StartAsync(
            app => app.MapGet("/", () => { throw new BusinessException("Orders.Order:00001"); }),
            services: services => services.AddSingleton<IProblemDetailsEnricher>(new TestEnricher(body => body.Extensions["tenant"] = "acme")));

        var body = await ReadAsync(await app.GetTestClient().GetAsync("/"));

        Assert.Equal("acme", body.GetProperty("tenant").GetString());
    }

    [Fact]
    public async Task ExceptionCaughtOnlyByUseExceptionHandler_GetsTheSameBody()
    {
        await using var app = await StartAsync(
            app => app.MapGet("/late", () => { throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["orderId"] = 7 }); }),
            beforeErrorHandling: app => app.Use((context, next) => context.Request.Path == "/early"
                ? throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["orderId"] = 7 })
                : next(context)));
        var client = app.GetTestClient();

        var early = await client.GetAsync("/early");
        var late = await client.GetAsync("/late");
        var earlyBody = await ReadAsync(early);
        var lateBody = await ReadAsync(late);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, early.StatusCode);
        Assert.Equal("application/problem+json", early.Content.Headers.ContentType?.MediaType);
        // Only members derived from the exception are compared, and both paths must write them
        // with identical raw JSON.
        foreach (var member in new[] { "code", "message", "data", "type" })
        {
            Assert.Equal(lateBody.GetProperty(member).GetRawText(), earlyBody.GetProperty(member).GetRawText());
        }
    }

    [Fact]
    public async Task FailureWhileBuildingTheResponse_AnswersWithTheGenericBodyWithoutTheMappersHeaders()
    {
        // The mapper asks for Retry-After, and then the enricher throws while the response is
        // built.
        var info = new ErrorInfo("Orders.Order:00001", s_noData)
        {
            Headers = new Dictionary<string, string> { ["Retry-After"] = "5" }
        };
        await using var app = await StartAsync(
            app => app.MapGet("/", () => { throw new BusinessException("Orders.Order:00001"); }),
            services: services => services
                .AddSingleton<IExceptionErrorMapper>(new TestMapper(0, typeof(BusinessException), info))
                .AddSingleton<IProblemDetailsEnricher>(new TestEnricher(_ => throw new InvalidOperationException("enricher failed"))));

        var response = await app.GetTestClient().GetAsync("/");
        var body = await ReadAsync(response);

        // After that failure the answer falls back to the generic 500 body and drops the header
        // the mapper added.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Common.Http:00500", body.GetProperty("code").GetString());
        Assert.Equal(GenericMessage, body.GetProperty("message").GetString());
        Assert.False(response.Headers.Contains("Retry-After"));
    }

    [Fact]
    public async Task RequestAbortedByTheClient_Gets499WithoutBody()
    {
        // For an aborted request the client sees only an exception, so the outer middleware
        // reports the server-side response state through this source.
        var outcome = new TaskCompletionSource<(int StatusCode, bool HasStarted, string? ContentType)>();
        await using var app = await StartAsync(
            app => app.MapGet("/", (HttpContext context) =>
            {
                // Aborting first cancels RequestAborted, so the next line throws
                // OperationCanceledException into the error handling.
                context.Abort();
                context.RequestAborted.ThrowIfCancellationRequested();
            }),
            beforeErrorHandling: app => app.Use(async (context, next) =>
            {
                await next(context);
                // Runs after the library has handled the cancellation, because this middleware
                // wraps it.
                outcome.SetResult((context.Response.StatusCode, context.Response.HasStarted, context.Response.ContentType));
            }));

        await Assert.ThrowsAnyAsync<Exception>(() => app.GetTestClient().GetAsync("/"));
        var response = await outcome.Task;

        // The abort is recorded as 499 with no body started and no content type set.
        Assert.Equal(499, response.StatusCode);
        Assert.False(response.HasStarted);
        Assert.Null(response.ContentType);
    }

    [Fact]
    public async Task ErrorResponseFactoryRegisteredByTheHost_StaysInPlace()
    {
        // StartAsync registers the host's factory before AddLorvafenErrorHandling; the expected
        // 410 and Host:00001 show the library keeps it.
        await using var app = await StartAsync(
            app => app.MapGet("/", () => { throw new BusinessException("Orders.Order:00001"); }),
            services: services => services.AddSingleton<IErrorResponseFactory, HostFactory>());

        var response = await app.GetTestClient().GetAsync("/");

        Assert.Equal(HttpStatusCode.Gone, response.StatusCode);
        Assert.Equal("Host:00001", (await ReadAsync(response)).GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("Common.Http:00500", true)]
    [InlineData("Orders.Order:0001", false)]
    [InlineData("1Orders:00001", false)]
    [InlineData("free-form", false)]
    public void ErrorCodeFormat_AcceptsOnlySegmentsColonAndFiveDigits(string code, bool expected)
    {
        // Valid codes are dot-separated segments starting with a letter, a colon, then exactly
        // five digits. Four digits, a leading digit or no colon all fail.
        Assert.Equal(expected, ErrorCodeFormat.IsValid(code));
    }

    /// <summary>
    /// Registers the host's services, then the library, and builds the pipeline in the order the
    /// README gives.
    /// </summary>
    private static async Task<WebApplication> StartAsync(
        Action<WebApplication> mapEndpoints,
        Action<ErrorHandlingOptions>? configure = null,
        Action<IServiceCollection>? services = null,
        Action<IApplicationBuilder>? beforeErrorHandling = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Clears logging providers so the errors the tests provoke are not logged to the output.
        builder.Logging.ClearProviders();
        // Host services come first, so library registrations that use TryAdd leave them in place,
        // as the HostFactory test relies on.
        services?.Invoke(builder.Services);
        builder.Services.AddLorvafenErrorHandling(options =>
        {
            // Points message lookup at the TestMessages resources; the test's configure runs
            // afterwards and can override any option.
            options.MessageResourceType = typeof(TestMessages);
            configure?.Invoke(options);
        });

        var app = builder.Build();
        // Outermost, so it catches what beforeErrorHandling middleware throws.
        app.UseExceptionHandler();
        // Sets the culture from Accept-Language before any error is written, with en as default
        // and de supported.
        app.UseRequestLocalization(options => options
            .SetDefaultCulture("en")
            .AddSupportedCultures("en", "de")
            .AddSupportedUICultures("en", "de"));
        // Host middleware sits inside UseExceptionHandler but outside the library's error
        // handling.
        beforeErrorHandling?.Invoke(app);
        app.UseRouting();
        // Placed after UseRouting, so exceptions from mapped endpoints pass through it.
        app.UseLorvafenErrorHandling();
        mapEndpoints(app);

        await app.StartAsync();
        return app;
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        // Returns the root element for property lookups in the assertions.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private sealed record TestMapper(int Order, Type ExceptionType, ErrorInfo Info) : IExceptionErrorMapper
    {
        /// <summary>
        /// Always hands back Info but reports a match only when the exception is an instance of
        /// ExceptionType, subclasses included.
        /// </summary>
        public bool TryMap(Exception exception, out ErrorInfo info)
        {
            info = Info;
            return ExceptionType.IsInstanceOfType(exception);
        }
    }

    private sealed record TestEnricher(Action<ErrorProblemDetails> Action) : IProblemDetailsEnricher
    {
        /// <summary>
        /// Ignores info and exception and passes only the body to the test's action.
        /// </summary>
        public void Enrich(ErrorProblemDetails problemDetails, ErrorInfo info, Exception exception) => Action(problemDetails);
    }

    private sealed class HostFactory : IErrorResponseFactory
    {
        public ErrorResponse Create(Exception exception, HttpContext httpContext)
        {
            // Answers every exception with 410 and a fixed code, so the test can tell this factory
            // was used.
            return new ErrorResponse(StatusCodes.Status410Gone, new ErrorProblemDetails { Code = "Host:00001" });
        }
    }
}
