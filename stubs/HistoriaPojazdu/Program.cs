// Replacement for the state vehicle-history service (moj.gov.pl, Historia Pojazdu), which cannot be
// reached from here: its search page, the report page and the report PDF. It listens on HTTPS at
// 127.0.0.1:8443 unless --urls says otherwise, with a self-signed certificate for moj.gov.pl made at start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

// Serves a search form whose button sends the typed values as a query string to the report page.
// The report page echoes those values HTML-encoded and links to the PDF route, passing the same
// query on. The PDF route puts the same three fields into a one-page document built by Pdf. Every
// request is written to the console before it is routed.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (builder.Configuration["urls"] == null)
{
    builder.WebHost.UseUrls("https://127.0.0.1:8443");
}
var request = new CertificateRequest("CN=moj.gov.pl", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("moj.gov.pl");
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var app = builder.Build();
app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
    await next();
});

// Like the real page's bindings, the script keeps only the values that reached it through input and
// change events; the button loads the report as a new document.
app.MapGet("/nforms/engine/ng/index", () => Results.Content("""
    <!DOCTYPE html><meta charset="utf-8"><title>Historia Pojazdu</title>
    <p><label>Numer rejestracyjny <input id="registrationNumber"></label>
    <p><label>VIN <input id="VINNumber"></label>
    <p><label>Data pierwszej rejestracji <input id="firstRegistrationDate"></label>
    <p><button class="nforms-button">Sprawdź historię pojazdu</button>
    <script>
    var values = {};
    document.querySelectorAll('input').forEach(function (input) {
        ['input', 'change'].forEach(function (type) {
            input.addEventListener(type, function () { values[input.id] = input.value; });
        });
    });
    document.querySelector('button.nforms-button').addEventListener('click', function () {
        location.href = 'raport?' + new URLSearchParams(values);
    });
    </script>
    """, "text/html; charset=utf-8"));

app.MapGet("/nforms/engine/ng/raport", (HttpRequest r) => Results.Content($"""
    <!DOCTYPE html><meta charset="utf-8"><title>Raport - Historia Pojazdu</title>
    <dl>
    <dt>Numer rejestracyjny<dd id="registrationNumber">{WebUtility.HtmlEncode(r.Query["registrationNumber"])}</dd>
    <dt>VIN<dd id="VINNumber">{WebUtility.HtmlEncode(r.Query["VINNumber"])}</dd>
    <dt>Data pierwszej rejestracji<dd id="firstRegistrationDate">{WebUtility.HtmlEncode(r.Query["firstRegistrationDate"])}</dd>
    </dl>
    <p><a id="pdf" href="raport.pdf{WebUtility.HtmlEncode(r.QueryString.Value)}">Pobierz raport (PDF)</a>
    """, "text/html; charset=utf-8"));

app.MapGet("/nforms/engine/ng/raport.pdf", (HttpRequest r) => Results.File(Pdf(
    "Raport - Historia Pojazdu",
    "Numer rejestracyjny: " + r.Query["registrationNumber"],
    "VIN: " + r.Query["VINNumber"],
    "Data pierwszej rejestracji: " + r.Query["firstRegistrationDate"]), "application/pdf", "raport.pdf"));

app.Run();

// A one-page PDF with one line of Helvetica text for each line given.
static byte[] Pdf(params string[] lines)
{
    var text = new StringBuilder("BT /F1 12 Tf 50 790 Td 18 TL");
    foreach (string line in lines)
    {
        text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
    }
    text.Append(" ET");
    string[] objects =
    {
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        $"<< /Length {text.Length} >>\nstream\n{text}\nendstream"
    };
    var pdf = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++)
    {
        offsets.Add(pdf.Length);
        pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
    }
    int xref = pdf.Length;
    pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
    offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
    pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return Encoding.Latin1.GetBytes(pdf.ToString());
}
