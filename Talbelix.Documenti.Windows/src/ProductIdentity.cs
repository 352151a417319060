/*
 * Holds the fixed product strings and builds the About text, adding the build string from the
 * executing assembly's informational version attribute.
 */
using System.Reflection;

namespace Talbelix.Documenti.Windows;

/// <summary>Single source for product identity and copyright to prevent marketing drift.</summary>
internal static class ProductIdentity
{
    public const string PublicVersion = "0.6 beta";
    public const string Attribution = "Syvolor. Ideato, progettato e diretto da Giulia Ferretti.";
    public const string Welcome = "Benvenuto in Syvolor, una soluzione ideata da Giulia Ferretti per scrivere, leggere e preparare documenti accessibili.";
    public static string AboutText
    {
        get
        {
            // The attribute is read on every access. When it is absent, the text shows "beta" in
            // place of a build string.
            string buildVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "beta";
            // Attribution opens the text. Double newlines separate the paragraphs for display and
            // for screen readers.
            return Attribution + $"\n\nTalbelix. Syvolor 0.6 beta. Build {buildVersion}.\nCopyright © 2026 Giulia Ferretti. Tutti i diritti riservati sul codice e sulle risorse originali Talbelix.\n\nSoftware gratuito anche per scuole, enti e professionisti. Funziona sui file locali, senza account o attivazione remota. Versione beta. Conserva una copia dei documenti originali.\n\nI componenti di terze parti conservano i propri autori e le proprie licenze. Il pacchetto contiene le licenze di Liblouis, NAudio, StbImageSharp e del runtime .NET nella cartella components; il sorgente originale Liblouis è nella cartella sources.\n\nUn software Talbelix.";
        }
    }
}
