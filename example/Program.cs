using System;
using System.Collections.Generic;
using LORVAFEN.ErrorHandling.AspNetCore;
using LORVAFEN.ErrorHandling.AspNetCore.Example;
using Microsoft.AspNetCore.Builder;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLorvafenErrorHandling(options => options.MessageResourceType = typeof(Messages));

var app = builder.Build();
app.UseExceptionHandler();
app.UseRequestLocalization(options => options
    .SetDefaultCulture("en")
    .AddSupportedCultures("en", "de")
    .AddSupportedUICultures("en", "de"));
app.UseRouting();
app.UseLorvafenErrorHandling();

// A broken business rule: 422 with the catalogue's message in the request's language.
app.MapPost("/orders/{id:int}/cancel", (int id) =>
{
    throw new BusinessException("Orders.Order:00001", new Dictionary<string, object?> { ["orderId"] = id });
});

// An unexpected failure: 500 with the generic message.
app.MapGet("/fail", () =>
{
    throw new InvalidOperationException("Something broke.");
});

app.Run();
