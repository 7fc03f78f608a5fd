// The library's example: one endpoint that checks the request and translates a case status.
using Quadavan.CaseStateApi.RuleEngine;
using Quadavan.CaseStateApi.Utils;
using Quadavan.CaseStateApi.Validator;

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/translation/{sourceSystem}/{caseStatus}", (HttpRequest request, string sourceSystem, string caseStatus) =>
{
    // An empty string means the request passed; any other text, such as the missing X-Client-ID
    // message, is sent back with status 400.
    var error = CaseStateCommonValidator.ValidateData(request);
    if (error != string.Empty)
        return Results.Text(error, statusCode: 400);
    var map = BusinessNameTranslator.Instance(CaseStateApiUtils.GetTranslationCacheTTL()).GetBusinessNameMap();
    // The key is built the same way as the map's own keys, so CRM and Open look up CRM:Open; a key
    // with no entry gives 404.
    return map.TryGetValue(CaseStateApiUtils.ComposeMapKey(sourceSystem, caseStatus), out var name)
        ? Results.Text(name)
        : Results.NotFound();
});

app.Run();
