/*
 * Exercises language selection (Langue) and translation files (Traduction) in a throwaway
 * resources folder. The constructor points the resources at a fresh temp folder with a
 * "traductions" subfolder and swaps in a JsonDatabase. Dispose restores the three Strings entries
 * the tests overwrite and the saved globals, then rereads French and deletes the folder. Relire
 * resets private static state by reflection so Langue.Lire reads the preference and the files
 * again; tests write their JSON with Ecrire before calling it.
 */
using System.Reflection;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Configuration;
using Xunit;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Tests.Localization;

/// <summary>
/// La langue lue dans les préférences et les fichiers du dossier <c>traductions</c>, dans un dossier
/// de ressources jetable.
/// </summary>
[Collection(LocalisationCollection.Name)]
public sealed class TraductionTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so these capture the real globals before
    /// they are replaced.
    /// </summary>
    private readonly string _ressources = ClientConfiguration.ResourcesDirectory;
    private readonly GameDatabase _base = Globals.Database;
    private readonly Controls _controles = Controls.ActiveControls;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp folder.
    /// </summary>
    private readonly DirectoryInfo _dossier = Directory.CreateTempSubdirectory("traductions");

    // Les textes que les fichiers de ces tests remplacent, remis à la fin.
    private readonly string _titre = Strings.Calendar.Title;
    private readonly string _date = Strings.Calendar.ClockDate;
    private readonly string _rare = Strings.ItemDescription.Rarity["Rare"];

    public TraductionTests()
    {
        ClientConfiguration.ResourcesDirectory = _dossier.FullName;
        Directory.CreateDirectory(Path.Combine(_dossier.FullName, "traductions"));
        Globals.Database = new JsonDatabase();
    }

    public void Dispose()
    {
        Strings.Calendar.Title = new(_titre);
        Strings.Calendar.ClockDate = new(_date);
        Strings.ItemDescription.Rarity["Rare"] = new(_rare);
        ClientConfiguration.ResourcesDirectory = _ressources;
        Globals.Database = _base;
        Controls.ActiveControls = _controles;
        // Runs after the resources directory is back, so French is read again from the real
        // resources before the temp folder is removed.
        Relire("fr");
        _dossier.Delete(true);
    }

    /// <summary>Langue ne lit qu'une fois par processus et Traduction garde ses fichiers : on repart de zéro.</summary>
    private static void Relire(string? preference = null)
    {
        // The fields are looked up by name. If one is renamed, GetField returns null and the !
        // leads SetValue to throw.
        typeof(Langue).GetField("_lue", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        foreach (var cache in new[] { "_contenu", "_inverse", "_connus" })
        {
            typeof(Traduction).GetField(cache, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        }

        // With no argument the last saved preference stays, which is how the test stands in for
        // the next start-up.
        if (preference != null)
        {
            new JsonDatabase().SavePreference("Langue", preference);
        }

        Langue.Lire();
    }

    private void Ecrire(string fichier, string json) =>
        File.WriteAllText(Path.Combine(_dossier.FullName, "traductions", fichier), json);

    [Fact]
    public void LaLangueChoisieSEnregistreEtSAppliqueAuDemarrageSuivant()
    {
        Relire("fr");
        Langue.Choisir("es");

        // Le choix attend le prochain démarrage.
        Assert.Equal("es", Langue.Choisie);
        // Choisir saves the choice but does not switch; Actuelle changes only after a reread.
        Assert.Equal("fr", Langue.Actuelle);

        Relire();
        Assert.Equal("es", Langue.Actuelle);

        // Un code inconnu n'est ni retenu ni lu.
        Langue.Choisir("xx");
        Assert.Equal("es", Langue.Choisie);
        Relire("xx");
        // "xx" was neither kept as the choice nor, once saved straight into the preferences and
        // reread, taken up as the language.
        Assert.NotEqual("xx", Langue.Actuelle);
    }

    [Fact]
    public void UnFichierDInterfaceRemplaceLesTextesDontLesEmplacementsCorrespondent()
    {
        Ecrire("interface.en.json", """
            {
              "Calendar": { "Title": "Calendar", "ClockDate": "{00} only" },
              "ItemDescription": { "Rarity": { "Rare": "Rare!" } }
            }
            """);
        Relire("en");

        Traduction.AppliquerInterface();

        Assert.Equal("Calendar", (string)Strings.Calendar.Title);
        Assert.Equal("Rare!", (string)Strings.ItemDescription.Rarity["Rare"]);
        // Trois emplacements en français, un seul traduit : le texte reste en français.
        Assert.Equal(_date, (string)Strings.Calendar.ClockDate);
    }

    [Fact]
    public void LesTextesDuJeuSeTraduisentEtRetrouventLeurFrancais()
    {
        // "Vide" maps to an empty text, and Contenu then returns the key itself rather than
        // nothing.
        Ecrire("contenu.en.json", """{ "textes": { "Épée de bois": "Wooden sword", "Deux\nlignes": "Two\nlines", "Vide": "" } }""");
        Relire("en");
        var id = Guid.NewGuid();

        Assert.Equal("Wooden sword", Traduction.Contenu("Épée de bois"));
        // Sauts de ligne Windows et espaces en bordure sont ramenés à la clé.
        Assert.Equal("Two\nlines", Traduction.Contenu(" Deux\r\nlignes "));
        Assert.Equal("Vide", Traduction.Contenu("Vide"));
        Assert.Equal("Épée de bois", Traduction.Source("Wooden sword"));
        // The name forms take the record's id as well, and go both ways between the French source
        // and the translation.
        Assert.Equal("Wooden sword", Traduction.NomTraduit(id, "Épée de bois"));
        Assert.Equal("Épée de bois", Traduction.NomSource(id, "Wooden sword"));
    }

    [Fact]
    public void UnJetonDeToucheDitLaToucheDuClavierAvantCelleDeLaSouris()
    {
        var controles = new Controls();
        // The mouse is bound in slot 0 and the keyboard in slot 1, yet the keyboard binding is the
        // one named. Tokens are matched against "interact" in lower case, and an unknown token
        // stays as written.
        controles.Bind(Control.Interact, 0, Keys.None, Keys.LButton);
        controles.Bind(Control.Interact, 1, Keys.Shift, Keys.E);
        Controls.ActiveControls = controles;

        Assert.Equal("Maj + E", Touches.NomDe(Control.Interact));
        Assert.Equal("Appuie sur Maj + E, pas {touche:Inconnu}.", Touches.Remplacer("Appuie sur {touche:interact}, pas {touche:Inconnu}."));
    }
}
