namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// Loads the error-page templates shipped beside the program (ErrorPages/Templates/NAME.html) and fills
/// their {{NAME}} placeholders. A status code without a template of its own gets error.html.
/// </summary>
public class TemplateLoaderService
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Proxy", "ErrorPages", "Templates");

    public Task<string> LoadTemplateAsync(int statusCode)
        => LoadTemplateAsync(File.Exists(Path.Combine(Folder, $"{statusCode}.html")) ? statusCode.ToString() : "error");

    public Task<string> LoadTemplateAsync(string name)
        => File.ReadAllTextAsync(Path.Combine(Folder, name.EndsWith(".html") ? name : $"{name}.html"));

    public string ProcessTemplate(string template, Dictionary<string, string> variables)
        => variables.Aggregate(template, (html, variable) => html.Replace($"{{{{{variable.Key}}}}}", variable.Value));
}
