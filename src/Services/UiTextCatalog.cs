/*
 * Supplies every user-visible text of the interface in English, Polish or German, picking the
 * language on each read from the shared UiLanguageService. Members pass an English and a Polish
 * literal, and sometimes a German one, to Choose. When German is active and no German literal was
 * given, Choose falls back to TranslateToGerman. That method rewrites four long texts by their
 * opening phrase, matches other texts whole against a table, and otherwise returns the English
 * unchanged. Nothing is cached, so a language switch shows on the next read, and formatted members
 * build every variant from the caller's arguments before one is chosen.
 */
using System;
using System.Globalization;

namespace TorveNia.Services;

/// <summary>
/// Keeps no text in fields. Each member rebuilds its result from literals in the code, so one
/// instance can serve every caller and always answers in whichever language the service reports at
/// the moment of the read.
/// </summary>
public sealed class UiTextCatalog
{
    /// <summary>
    /// The catalog's only state. Its IsPolish and IsGerman flags are read again on every Choose
    /// call, so the catalog never has to be told that the language changed.
    /// </summary>
    private readonly UiLanguageService languageService;

    /// <summary>
    /// Stores the service as given, without checking it. Every text member afterwards depends on
    /// it, because Choose queries it on each call.
    /// </summary>
    public UiTextCatalog(UiLanguageService languageService)
    {
        this.languageService = languageService;
    }

    /// <summary>
    /// Returns one of three variants. The caller's arguments are all evaluated before this runs, so
    /// an interpolated message formats every variant even though only one is returned. In German
    /// mode with german left null, the English text goes to TranslateToGerman. For example,
    /// Choose("Clear", "Wyczyść") yields Leeren, while Choose("Import", "Import") yields Import
    /// because the table has no key for it.
    /// </summary>
    private string Choose(string english, string polish, string? german = null)
    {
        // Polish is tested before German, so if the service reported both flags the Polish text
        // would win; with neither flag set the English text is returned. The null-coalescing
        // operator calls TranslateToGerman only when no explicit German text was passed, so an
        // explicit third argument always overrides the table.
        return languageService.IsPolish
            ? polish
            : languageService.IsGerman
                ? german ?? TranslateToGerman(english)
                : english;
    }

    /// <summary>
    /// Turns an English text into German in three stages. Four long texts are recognised by their
    /// opening phrase and rewritten piece by piece; every other text is matched whole against a
    /// fixed table; anything still unmatched comes back unchanged in English. Every comparison here
    /// is ordinal, so case, spacing and punctuation must equal the English literal exactly or the
    /// German view silently shows English.
    /// </summary>
    private static string TranslateToGerman(string english)
    {
        // Catches ConfigurationWriteTooltip. When that text arrives, its list items already hold
        // the German mode names, because the Merge and Replace properties it interpolates went
        // through Choose first and the table turned them into Zusammenfuehren and Ersetzen. The
        // three Replace calls then swap only the fixed phrases, so the last line becomes "-
        // Ersetzen - die bestehende Konfiguration ersetzen".
        if (english.StartsWith("Write the displayed configuration to the device:", StringComparison.Ordinal))
        {
            return english
                .Replace("Write the displayed configuration to the device:", "Die angezeigte Konfiguration auf das Geraet schreiben:", StringComparison.Ordinal)
                .Replace("append to the existing configuration", "an die bestehende Konfiguration anhaengen", StringComparison.Ordinal)
                .Replace("replace the existing configuration", "die bestehende Konfiguration ersetzen", StringComparison.Ordinal);
        }

        // Catches ConfigurationImportTooltip in the same way. Its item wording (add to, replace
        // the current configuration) differs from the write tooltip's, which is why it needs its
        // own branch and phrases. A phrase that Replace does not find is simply left in English
        // while the rest is translated.
        if (english.StartsWith("Load configuration from a file or repository:", StringComparison.Ordinal))
        {
            return english
                .Replace("Load configuration from a file or repository:", "Konfiguration aus Datei oder Repository laden:", StringComparison.Ordinal)
                .Replace("add to the current configuration", "zur aktuellen Konfiguration hinzufuegen", StringComparison.Ordinal)
                .Replace("replace the current configuration", "die aktuelle Konfiguration ersetzen", StringComparison.Ordinal);
        }

        // Catches SourceModeTooltip. Only the header and the two location phrases are replaced.
        // The item labels Repository and Local are written into that tooltip's literal text rather
        // than interpolated, so they remain English inside the German result.
        if (english.StartsWith("Firmware and configuration storage location:", StringComparison.Ordinal))
        {
            return english
                .Replace("Firmware and configuration storage location:", "Speicherort fuer Firmware und Konfiguration:", StringComparison.Ordinal)
                .Replace("on the Ixmebex server", "auf dem Ixmebex-Server", StringComparison.Ordinal)
                .Replace("in files on the local computer", "in Dateien auf dem lokalen Computer", StringComparison.Ordinal);
        }

        // Catches CatalogUpdateDialogMessage and returns a whole fixed German text, so anything
        // after the matched opening sentence is not looked at.
        if (english.StartsWith("A newer product definitions package is available on the server.", StringComparison.Ordinal))
        {
            return "Ein neueres Paket mit Produktdefinitionen ist auf dem Server verfuegbar. Moechtest du es jetzt installieren?";
        }

        // Exact ordinal lookup of single labels and messages. Several English keys share one
        // German value: Upgrade, Update and Refresh all become Aktualisieren, and Read and Get
        // both become Lesen. The discard arm returns the input unchanged. That also covers every
        // interpolated message: a text such as "Restarting X..." holds the caller's value, matches
        // no key, and is shown in English.
        return english switch
        {
            "Local" => "Lokal",
            "Repository" => "Repository",
            "Merge" => "Zusammenfuehren",
            "Replace" => "Ersetzen",
            "Search device..." => "Geraet suchen...",
            "Device details" => "Geraetedetails",
            "Type" => "Typ",
            "Logged in" => "Angemeldet",
            "Serial no." => "Seriennr.",
            "Brand" => "Marke",
            "Year" => "Jahr",
            "Configuration" => "Konfiguration",
            "Parameters" => "Parameter",
            "Advanced" => "Erweitert",
            "Manage device configuration" => "Geraetekonfiguration verwalten",
            "Browse the current device status and firmware version" => "Aktuellen Geraetestatus und Firmware-Version anzeigen",
            "Check the parameters most recently sent by devices to the server" => "Zuletzt von Geraeten an den Server gesendete Parameter pruefen",
            "Show a preview of messages from the local device" => "Vorschau der Meldungen des lokalen Geraets anzeigen",
            "Manage special device settings" => "Spezielle Geraeteeinstellungen verwalten",
            "Default repository catalog for firmware and configuration" => "Standardkatalog im Repository fuer Firmware und Konfiguration",
            "Interface language" => "Sprache der Oberflaeche",
            "Show bottom log" => "Unteres Protokoll anzeigen",
            "Read" => "Lesen",
            "Write" => "Schreiben",
            "Add" => "Hinzufuegen",
            "Clear" => "Leeren",
            "Disconnect" => "Trennen",
            "Mode" => "Modus",
            "Read configuration from the device" => "Konfiguration vom Geraet lesen",
            "Add a new parameter" => "Neuen Parameter hinzufuegen",
            "Clear parameters" => "Parameter leeren",
            "Save the current configuration to a file or repository" => "Aktuelle Konfiguration in Datei oder Repository speichern",
            "Disconnect the device" => "Geraet trennen",
            "Restart the device" => "Geraet neu starten",
            "Set the device special mode" => "Spezialmodus des Geraets festlegen",
            "Open editor" => "Editor oeffnen",
            "Mark parameter for deletion" => "Parameter zum Loeschen markieren",
            "Name" => "Name",
            "Search names and descriptions..." => "In Namen und Beschreibungen suchen...",
            "Repository entries" => "Repository-Eintraege",
            "Description" => "Beschreibung",
            "Delete" => "Loeschen",
            "Close" => "Schliessen",
            "Skip older versions" => "Aeltere Versionen ueberspringen",
            "Add configuration parameter" => "Konfigurationsparameter hinzufuegen",
            "Filter parameters" => "Parameter filtern",
            "Value" => "Wert",
            "See documentation" => "Dokumentation anzeigen",
            "Search..." => "Suchen...",
            "Show selected only" => "Nur ausgewaehlte anzeigen",
            "Apply" => "Anwenden",
            "Upgrade" => "Aktualisieren",
            "Background upgrade" => "Hintergrundaktualisierung",
            "Read the current device status" => "Aktuellen Geraetestatus lesen",
            "Upgrade the device firmware" => "Firmware des Geraets aktualisieren",
            "Upgrade the extension firmware" => "Firmware der Erweiterung aktualisieren",
            "Batch Dallas upload" => "Dallas-Gruppenaktualisierung",
            "Start" => "Start",
            "Retry" => "Erneut versuchen",
            "Cancel" => "Abbrechen",
            "Save report" => "Bericht speichern",
            "Batch job report" => "Bericht zur Gruppenaufgabe",
            "Subject" => "Thema",
            "Started" => "Gestartet",
            "Finished" => "Beendet",
            "Saved" => "Gespeichert",
            "Devices" => "Geraete",
            "Dallas file" => "Dallas-Datei",
            "New" => "Neu",
            "Running" => "Laeuft",
            "Pending" => "Ausstehend",
            "Success" => "Erfolg",
            "Failed" => "Fehlgeschlagen",
            "Search firmware..." => "Firmware suchen...",
            "Read the latest parameters sent to the server" => "Zuletzt an den Server gesendete Parameter lesen",
            "Search parameters..." => "Parameter suchen...",
            "Enable debug" => "Debug aktivieren",
            "Pause debug" => "Debug pausieren",
            "Enable log" => "Protokoll aktivieren",
            "Pause log" => "Protokoll pausieren",
            "Enable or disable debug messages from the locally connected device" => "Debug-Meldungen des lokal verbundenen Geraets aktivieren oder deaktivieren",
            "Clear the log window" => "Protokollfenster leeren",
            "Save log data to a file" => "Protokolldaten in Datei speichern",
            "Select advanced operation" => "Erweiterte Operation auswaehlen",
            "Set" => "Setzen",
            "Get" => "Lesen",
            "Send a command to the device" => "Befehl an das Geraet senden",
            "Read command parameters from the device" => "Befehlsparameter vom Geraet lesen",
            "Clear the command window" => "Befehlsfenster leeren",
            "Advanced functions are available only for remote devices." => "Erweiterte Funktionen sind nur fuer entfernte Geraete verfuegbar.",
            "Cancelling..." => "Abbrechen...",
            "Upgrade extension" => "Erweiterung aktualisieren",
            "Extension" => "Erweiterung",
            "Extension status" => "Status der Erweiterung",
            "Include server communication" => "Serverkommunikation einschliessen",
            "Enable on startup" => "Beim Start aktivieren",
            "Load" => "Laden",
            "Save" => "Speichern",
            "Server" => "Server",
            "Address" => "Adresse",
            "Port" => "Port",
            "User" => "Benutzer",
            "Password" => "Passwort",
            "Preferred local Melmetra" => "Bevorzugter lokaler Melmetra",
            "Local connection" => "Lokale Verbindung",
            "Speed" => "Geschwindigkeit",
            "Appearance" => "Darstellung",
            "Theme" => "Design",
            "Versions and updates" => "Versionen und Aktualisierungen",
            "Application version" => "Anwendungsversion",
            "Product definitions version" => "Version der Produktdefinitionen",
            "Available version" => "Verfuegbare Version",
            "Update" => "Aktualisieren",
            "Built-in package" => "Integriertes Paket",
            "Checking..." => "Pruefung...",
            "Unavailable" => "Nicht verfuegbar",
            "Not checked" => "Nicht geprueft",
            "Product definitions update available" => "Aktualisierung der Produktdefinitionen verfuegbar",
            "Product definitions update check finished." => "Pruefung auf Aktualisierung der Produktdefinitionen abgeschlossen.",
            "Application update available" => "Anwendungsaktualisierung verfuegbar",
            "Application update check finished." => "Pruefung auf Anwendungsaktualisierung abgeschlossen.",
            "Updating product definitions..." => "Produktdefinitionen werden aktualisiert...",
            "The update is in progress. Please wait..." => "Die Aktualisierung laeuft. Bitte warten...",
            "Product definitions were updated successfully." => "Produktdefinitionen wurden erfolgreich aktualisiert.",
            "Product definitions update failed. See the application log for details." => "Aktualisierung der Produktdefinitionen fehlgeschlagen. Details im Anwendungsprotokoll.",
            "Refresh" => "Aktualisieren",
            "Settings" => "Einstellungen",
            "Local management" => "Lokale Verwaltung",
            "USB and COM devices" => "USB- und COM-Geraete",
            "Remote management" => "Remote-Verwaltung",
            "Devices visible through server" => "Ueber den Server sichtbare Geraete",
            "Local serial device" => "Lokales serielles Geraet",
            "Local USB HID recovery device" => "Lokales USB-HID-Wiederherstellungsgeraet",
            "Probe on selection" => "Beim Auswaehlen lesen",
            "Available" => "Verfuegbar",
            "USB HID recovery device" => "USB-HID-Wiederherstellungsgeraet",
            "Double click to read current tab data" => "Doppelklicken, um Daten der aktuellen Registerkarte zu lesen",
            "Double click to read all configuration and parameters" => "Doppelklicken, um komplette Konfiguration und Parameter zu lesen",
            "Ready" => "Bereit",
            "Disconnected" => "Getrennt",
            "Select a device node to choose a target." => "Waehle einen Geraeteknoten, um ein Ziel festzulegen.",
            "Refreshing workspace..." => "Arbeitsbereich wird aktualisiert...",
            "Timed out while waiting for remote server response." => "Zeitueberschreitung beim Warten auf Antwort des Remote-Servers.",
            "Device list refreshed." => "Geraeteliste aktualisiert.",
            "Select a device in Device explorer first." => "Zuerst ein Geraet im Geraete-Explorer auswaehlen.",
            "Select a remote device in Device explorer first." => "Zuerst ein Remote-Geraet im Geraete-Explorer auswaehlen.",
            "Available only in remote mode." => "Nur im Remote-Modus verfuegbar.",
            "Transmission mode can be changed only for remote server devices." => "Der Uebertragungsmodus kann nur fuer Remote-Server-Geraete geaendert werden.",
            "Another operation is already in progress." => "Eine andere Operation laeuft bereits.",
            "Select an advanced operation first." => "Zuerst eine erweiterte Operation auswaehlen.",
            "Can not read this parameter." => "Dieser Parameter kann nicht gelesen werden.",
            "Can not write this parameter." => "Dieser Parameter kann nicht geschrieben werden.",
            "No firmware row selected." => "Keine Firmware-Zeile ausgewaehlt.",
            "Configuration list cleared." => "Konfigurationsliste geleert.",
            "Application log cleared." => "Anwendungsprotokoll geleert.",
            "Device debug console cleared." => "Geraete-Debug-Konsole geleert.",
            "Advanced exchange log cleared." => "Protokoll des erweiterten Austauschs geleert.",
            "Advanced parameter written." => "Erweiterter Parameter geschrieben.",
            "Advanced parameter read." => "Erweiterter Parameter gelesen.",
            _ => english
        };
    }

    /// <summary>
    /// Maps an internal source-mode value to its label. Only the exact ordinal string "Local"
    /// selects the local label; any other value, including "local", an empty string or null, is
    /// labelled as the repository.
    /// </summary>
    public string GetSourceModeDisplayText(string sourceMode)
    {
        // Both branches pass explicit German text, so TranslateToGerman is never consulted here.
        return string.Equals(sourceMode, "Local", StringComparison.Ordinal)
            ? Choose("Local", "Lokalnie", "Lokal")
            : Choose("Repository", "Repozytorium", "Repository");
    }

    /// <summary>
    /// Only the exact string "Merge" gives the merge label. Every other value, such as "Replace",
    /// "merge" or null, is shown as the replace label.
    /// </summary>
    public string GetWriteModeDisplayText(string mode)
    {
        // The merge branch passes its own German text, which is used instead of the table. The
        // replace branch has none, so German mode gets Ersetzen through TranslateToGerman.
        return string.Equals(mode, "Merge", StringComparison.Ordinal)
            ? Choose("Merge", "Scal", "Zusammenführen")
            : Choose("Replace", "Zastąp");
    }

    /// <summary>
    /// Import modes use the same Merge/Replace values as write modes, so this returns exactly what
    /// GetWriteModeDisplayText returns for the same input.
    /// </summary>
    public string GetImportModeDisplayText(string mode)
    {
        return GetWriteModeDisplayText(mode);
    }

    /// <summary>
    /// This and the properties below are recomputed on every get. A caller that reads one again
    /// after a language change receives the new language, with no cache to reset.
    /// </summary>
    public string DeviceSearchPlaceholder
        => Choose("Search device...", "Szukaj urządzenia...");

    public string DeviceDetailsTooltip
        => Choose("Device details", "Szczegóły urządzenia");

    public string DeviceSearchTooltip => Choose(
        "Search by name, IMEI, SN, company, brand, model, plate or parameters @fw, @family; e.g. @fw>=320 @family=12",
        "Szukaj po nazwie, IMEI, SN, kliencie, marce, modelu, nr rej. lub parametrach @fw, @family; np. @fw>=320 @family=12");

    /// <summary>
    /// Type is in the table, so German mode shows Typ; ConfigurationHistoryType reuses the same
    /// English key and gets the same result.
    /// </summary>
    public string FlyoutType => Choose("Type", "Typ");

    /// <summary>
    /// A fixed literal returned unchanged in every language without going through Choose. VRN,
    /// RX/TX, TCP, UDP, NoSleep, TachoReader, Dallas, BlackBox, ID and OK below work the same way.
    /// </summary>
    public string FlyoutImei => "IMEI";

    /// <summary>
    /// English and Polish are identical and the table has no Firmware key, so all three languages
    /// show Firmware.
    /// </summary>
    public string FlyoutFirmware => Choose("Firmware", "Firmware");

    /// <summary>
    /// Endpoint has no table entry, so it reads Endpoint in English, Polish and German alike.
    /// </summary>
    public string FlyoutEndpoint => Choose("Endpoint", "Endpoint");

    public string FlyoutLoggedIn => Choose("Logged in", "Zalogowano");

    /// <summary>
    /// DB ID has no table entry, so German mode shows the English DB ID while Polish reorders it to
    /// ID DB.
    /// </summary>
    public string FlyoutDbId => Choose("DB ID", "ID DB");

    public string FlyoutSerialNo => Choose("Serial no.", "Nr seryjny");

    /// <summary>
    /// Company and Model have no table entries and stay English in German mode, whereas Brand and
    /// Year below are translated by the table.
    /// </summary>
    public string FlyoutCompany => Choose("Company", "Firma");

    public string FlyoutBrand => Choose("Brand", "Marka");

    public string FlyoutModel => Choose("Model", "Model");

    public string FlyoutVrn => "VRN";

    public string FlyoutYear => Choose("Year", "Rok");

    public string FlyoutRxTx => "RX/TX";

    /// <summary>
    /// Timeout matches in English and Polish and is missing from the table, so German mode shows
    /// Timeout as well.
    /// </summary>
    public string FlyoutTimeout => Choose("Timeout", "Timeout");

    /// <summary>
    /// Among the five tab labels, Configuration, Parameters and Advanced have table entries
    /// (Konfiguration, Parameter, Erweitert). Firmware and Debug have none and keep their English
    /// text in German mode.
    /// </summary>
    public string TabConfiguration => Choose("Configuration", "Konfiguracja");

    public string TabFirmware => Choose("Firmware", "Firmware");

    public string TabParameters => Choose("Parameters", "Parametry");

    public string TabDebug => Choose("Debug", "Debug");

    public string TabAdvanced => Choose("Advanced", "Zaawansowane");

    /// <summary>
    /// Each of the five tab tooltips is matched whole by the German table. The English literal here
    /// and its key in TranslateToGerman must stay identical character for character, or German mode
    /// reverts to English.
    /// </summary>
    public string TabConfigurationTooltip
        => Choose("Manage device configuration", "Zarządzaj konfiguracją urządzenia");

    public string TabFirmwareTooltip
        => Choose("Browse the current device status and firmware version", "Przeglądaj status pracy urządzenia i wersję firmware");

    public string TabParametersTooltip
        => Choose("Check the parameters most recently sent by devices to the server", "Sprawdź parametry wysłane ostatnio przez urządzenia na serwer");

    public string TabDebugTooltip
        => Choose("Show a preview of messages from the local device", "Wyświetl podgląd komunikatów urządzenia lokalnego");

    public string TabAdvancedTooltip
        => Choose("Manage special device settings", "Zarządzaj specjalnymi ustawieniami urządzenia");

    /// <summary>
    /// Uses \n line breaks inside one string. German mode is served by the prefix branch for
    /// "Firmware and configuration storage location:", which rewrites the header and both location
    /// phrases but keeps the "- Repository" and "- Local" labels.
    /// </summary>
    public string SourceModeTooltip
        => Choose("Firmware and configuration storage location:\n- Repository - on the Ixmebex server\n- Local - in files on the local computer", "Miejsce przechowywania firmware i konfiguracji:\n- Repository - na serwerze Ixmebex\n- Local - w plikach na lokalnym komputerze");

    /// <summary>
    /// In German mode Repository maps to Repository through the table. SourceModeLocal below maps
    /// to Lokal, matching GetSourceModeDisplayText's explicit German text.
    /// </summary>
    public string SourceModeRepository => Choose("Repository", "Repozytorium");

    public string SourceModeLocal => Choose("Local", "Lokalnie");

    /// <summary>
    /// Tooltip, language button and bottom-log texts all have exact table entries and are
    /// translated in German mode.
    /// </summary>
    public string DeviceFamilyTooltip
        => Choose("Default repository catalog for firmware and configuration", "Domyślny katalog dla firmware i konfiguracji w repozytorium");

    public string LanguageButtonTooltip
        => Choose("Interface language", "Język interfejsu");

    public string ShowBottomLog
        => Choose("Show bottom log", "Pokaż dolny log");

    /// <summary>
    /// ConfigurationRead, FirmwareRead and ParametersRead share the English key Read, so German
    /// shows Lesen for all three; AdvancedGet's Get also becomes Lesen.
    /// </summary>
    public string ConfigurationRead => Choose("Read", "Odczyt");

    public string ConfigurationWrite => Choose("Write", "Zapis");

    public string ConfigurationAdd => Choose("Add", "Dodaj");

    public string ConfigurationClear => Choose("Clear", "Wyczyść");

    /// <summary>
    /// Import and Export have no table entries, so German mode shows them in English, while Read,
    /// Write, Add, Clear, Disconnect and Mode around them are translated.
    /// </summary>
    public string ConfigurationImport => Choose("Import", "Import");

    public string ConfigurationExport => Choose("Export", "Eksport");

    public string ConfigurationDisconnect => Choose("Disconnect", "Rozłącz");

    /// <summary>
    /// Restart matches in English and Polish and has no table key, so every language shows Restart.
    /// </summary>
    public string ConfigurationRestart => Choose("Restart", "Restart");

    public string ConfigurationMode => Choose("Mode", "Tryb");

    /// <summary>
    /// Neither Configuration details nor Source has a table entry, so both stay English in German
    /// mode.
    /// </summary>
    public string ConfigurationDetailsPanelTitle => Choose("Configuration details", "Szczegóły konfiguracji");

    public string ConfigurationDetailsSourceLabel => Choose("Source", "Źródło");

    /// <summary>
    /// Interpolated into ConfigurationWriteTooltip and ConfigurationImportTooltip. In German mode
    /// the table turns it into Zusammenfuehren before those tooltips are built.
    /// </summary>
    public string Merge => Choose("Merge", "Scal");

    /// <summary>
    /// Also interpolated into both tooltips. German mode turns it into Ersetzen, whose capital E
    /// keeps the case-sensitive Replace calls in TranslateToGerman from touching it.
    /// </summary>
    public string Replace => Choose("Replace", "Zastąp");

    /// <summary>
    /// Protocol and mode names are returned as fixed literals in every language.
    /// </summary>
    public string Tcp => "TCP";

    public string Udp => "UDP";

    public string NoSleep => "NoSleep";

    public string ConfigurationReadTooltip
        => Choose("Read configuration from the device", "Odczytaj konfigurację z urządzenia");

    /// <summary>
    /// Merge and Replace are evaluated first, so the English argument already holds translated mode
    /// names in Polish or German mode. Polish mode ignores it and uses the second argument. German
    /// mode hands the first argument to TranslateToGerman, whose write-tooltip prefix branch
    /// translates the surrounding phrases. In English the result is a header line plus "- Merge -
    /// append to the existing configuration" and "- Replace - replace the existing configuration".
    /// </summary>
    public string ConfigurationWriteTooltip
        => Choose(
            $"Write the displayed configuration to the device:\n- {Merge} - append to the existing configuration\n- {Replace} - replace the existing configuration",
            $"Zapisz wyświetlaną konfigurację do urządzenia:\n- {Merge} - dopisz do istniejącej konfiguracji\n- {Replace} - zastąp istniejącą konfigurację");

    public string ConfigurationAddTooltip
        => Choose("Add a new parameter", "Dodaj nowy parametr");

    public string ConfigurationClearTooltip
        => Choose("Clear parameters", "Wyczyść parametry");

    /// <summary>
    /// Built the same way as the write tooltip, and translated in German mode by the branch for
    /// "Load configuration from a file or repository:". Changing the header or item phrases here
    /// without changing the matching strings in TranslateToGerman leaves those parts English.
    /// </summary>
    public string ConfigurationImportTooltip
        => Choose(
            $"Load configuration from a file or repository:\n- {Merge} - add to the current configuration\n- {Replace} - replace the current configuration",
            $"Załaduj konfigurację z pliku lub repozytorium:\n- {Merge} - dodaj do aktualnej konfiguracji\n- {Replace} - zastąp aktualną konfigurację");

    public string ConfigurationExportTooltip
        => Choose("Save the current configuration to a file or repository", "Zapisz aktualną konfigurację do pliku lub repozytorium");

    public string ConfigurationDisconnectTooltip
        => Choose("Disconnect the device", "Rozłącz urządzenie");

    public string ConfigurationRestartTooltip
        => Choose("Restart the device", "Zrestartuj urządzenie");

    public string ConfigurationModeTooltip
        => Choose("Set the device special mode", "Ustaw tryb specjalny urządzenia");

    /// <summary>
    /// No German argument and no table key, so German mode shows the English message.
    /// </summary>
    public string ImeiRequired
        => Choose("IMEI is required.", "Pole IMEI jest wymagane.");

    /// <summary>
    /// Passes explicit German text, so the table is not consulted. Warnings and the other members
    /// with a third argument behave the same way.
    /// </summary>
    public string ConfigurationModeAllSelectedDevices
        => Choose("All selected devices", "Wszystkie zaznaczone urządzenia", "Alle ausgewaehlten Geraete");

    public string ConfigurationDetailsPanelTooltip
        => Choose("Show or hide additional configuration details", "Pokaż lub ukryj dodatkowe szczegóły konfiguracji");

    public string OpenEditorTooltip
        => Choose("Open editor", "Otwórz edytor");

    public string MarkParameterForDeletionTooltip
        => Choose("Mark parameter for deletion", "Oznacz parametr do usunięcia");

    public string ConfigurationWarningsLabel
        => Choose("Warnings", "Ostrzeżenia", "Warnungen");

    public string ConfigurationWriteWarningsTooltip
        => Choose("There are configuration warnings", "Są ostrzeżenia dotyczące konfiguracji", "Es gibt Konfigurationswarnungen");

    /// <summary>
    /// The count is formatted with the invariant culture in all three variants, so 3 appears as
    /// "(3)" whatever the current culture's number settings are. The German variant is given
    /// directly, so this interpolated message is translated even though it could never match a
    /// table key.
    /// </summary>
    public string ConfigurationWriteWarningsConfirmation(int count)
        => Choose(
            $"There are warnings for this configuration ({count.ToString(CultureInfo.InvariantCulture)}). Are you sure you want to continue?",
            $"Są ostrzeżenia dotyczące tej konfiguracji ({count.ToString(CultureInfo.InvariantCulture)}). Czy na pewno chcesz kontynuować?",
            $"Es gibt Warnungen zu dieser Konfiguration ({count.ToString(CultureInfo.InvariantCulture)}). Moechten Sie wirklich fortfahren?");

    /// <summary>
    /// Neither a German argument nor a table key exists, so German mode shows the English sentence.
    /// </summary>
    public string ConfigurationWarningOption37RequiresAccessKey
        => Choose("Option 37 requires the AccessKey parameter to be defined.", "Opcja 37 wymaga zdefiniowania parametru AccessKey");

    public string ConfigurationWarningPinAffectsNetworkConnection
        => Choose("You are changing the PIN parameter. This affects the network connection.", "Zmieniasz parametr PIN. To ma wpływ na połączenie do sieci.", "Sie aendern den PIN-Parameter. Das wirkt sich auf die Netzwerkverbindung aus.");

    public string ConfigurationWarningInvalidDataAccess
        => Choose("The DataAccess value is invalid for this device.", "Wartość DataAccess jest błędna dla tego urządzenia", "Der DataAccess-Wert ist fuer dieses Geraet ungueltig.");

    /// <summary>
    /// Both values are inserted as given: name X and occurrences "a, b" produce "Duplicate
    /// definition X: a, b". Being interpolated and without a German argument, it stays English in
    /// German mode.
    /// </summary>
    public string ConfigurationWarningDuplicateDefinition(string name, string occurrences)
        => Choose($"Duplicate definition {name}: {occurrences}", $"Powtórzona definicja {name}: {occurrences}");

    public string ConfigurationWarningInvalidAccessKeyValue
        => Choose("The AccessKey value is invalid for this device.", "Wartość AccessKey jest błędna dla tego urządzenia", "Der AccessKey-Wert ist fuer dieses Geraet ungueltig.");

    /// <summary>
    /// The data access warnings keep {Name} and {Value} (and {Count}) for the caller to fill in.
    /// </summary>
    public string WarningDataAccess
        => Choose("{Name} is {Value}: data access is not enabled.", "{Name} ma wartość {Value}: dostęp do danych nie jest włączony.", "{Name} ist {Value}: der Datenzugriff ist nicht aktiviert.");

    /// <summary>
    /// Like WarningDataAccess, this string is not interpolated. The braces are literal, so {Name}
    /// and {Value} reach the caller untouched in all three languages.
    /// </summary>
    public string WarningDataAccessRemote
        => Choose("{Name} is {Value}: remote data access is not allowed.", "{Name} ma wartość {Value}: zdalny dostęp do danych nie jest dozwolony.", "{Name} ist {Value}: der Fernzugriff auf Daten ist nicht erlaubt.");

    /// <summary>
    /// Also a plain literal with {Name} and {Value} kept as text. The German variant is passed
    /// directly because the table holds none of these warnings.
    /// </summary>
    public string WarningDataAccessCellular
        => Choose("{Name} is {Value}: cellular data access differs from the default.", "{Name} ma wartość {Value}: dostęp do danych przez sieć komórkową różni się od domyślnego.", "{Name} ist {Value}: der Datenzugriff ueber Mobilfunk weicht vom Standard ab.");

    /// <summary>
    /// Carries only the {Count} placeholder, also literal. Substituting 4 would give "4 data access
    /// settings need attention."
    /// </summary>
    public string WarningDetailFileAggregate
        => Choose("{Count} data access settings need attention.", "{Count} ustawień dostępu do danych wymaga uwagi.", "{Count} Datenzugriffseinstellungen erfordern Aufmerksamkeit.");

    /// <summary>
    /// The \n breaks put each modifier hint on its own line. No German text exists, so German mode
    /// shows English.
    /// </summary>
    public string ConfigurationParameterActionsTooltip
        => Choose(
            "Configuration parameter actions\nCtrl+click: delete from device\nShift+click: exclude from write",
            "Akcje parametru konfiguracji\nCtrl+klik: usun z urzadzenia\nShift+klik: pomin przy zapisie");

    public string MarkParameterForDeletionMenuText
        => Choose("Delete from device", "Usuń z urządzenia");

    public string ExcludeParameterFromWriteMenuText
        => Choose("Exclude from write", "Pomiń przy zapisie");

    /// <summary>
    /// The parameter name is inserted as given. The result contains it, matches no table key, and
    /// stays English in German mode.
    /// </summary>
    public string ParameterExcludedFromWrite(string parameterName)
        => Choose($"Parameter {parameterName} excluded from the current write.", $"Parametr {parameterName} został pominięty w bieżącym zapisie.");

    /// <summary>
    /// Each label in this repository panel group has an exact German table entry; for example, Skip
    /// older versions becomes Aeltere Versionen ueberspringen.
    /// </summary>
    public string RepositoryPanelName => Choose("Name", "Nazwa");

    public string RepositoryPanelSearchPlaceholder => Choose("Search names and descriptions...", "Szukaj w nazwach i opisach...");

    public string RepositoryPanelEntries => Choose("Repository entries", "Pozycje repozytorium");

    public string RepositoryPanelDescription => Choose("Description", "Opis");

    public string RepositoryPanelDelete => Choose("Delete", "Usuń");

    public string RepositoryPanelClose => Choose("Close", "Zamknij");

    public string RepositoryPanelSkipOlderVersions => Choose("Skip older versions", "Pomiń starsze wersje");

    /// <summary>
    /// Each text of the add-parameter dialog is a table key, so the whole dialog is translated in
    /// German mode.
    /// </summary>
    public string ConfigurationAddDialogTitle => Choose("Add configuration parameter", "Dodaj parametr konfiguracji");

    public string ConfigurationAddDialogFilterPlaceholder => Choose("Filter parameters", "Filtruj parametry");

    public string ConfigurationAddDialogValue => Choose("Value", "Wartość");

    public string ConfigurationAddDialogClose => Choose("Close", "Zamknij");

    public string ConfigurationAddDialogAdd => Choose("Add", "Dodaj");

    /// <summary>
    /// An interpolated title. In German mode it contains the parameter name, matches no key, and
    /// stays "Edit X".
    /// </summary>
    public string ConfigurationEditorDialogTitle(string parameterName)
        => Choose($"Edit {parameterName}", $"Edytuj {parameterName}");

    /// <summary>
    /// Documentation, filter, show-selected and apply texts are all table keys and translate in
    /// German mode.
    /// </summary>
    public string ConfigurationEditorDialogDocumentation => Choose("See documentation", "Zobacz dokumentację");

    public string ConfigurationEditorDialogFilterPlaceholder => Choose("Search...", "Szukaj...");

    public string ConfigurationEditorDialogShowSelectedOnly => Choose("Show selected only", "Pokaż tylko zaznaczone");

    public string ConfigurationEditorDialogApply => Choose("Apply", "Zastosuj");

    /// <summary>
    /// None of the AccessKey generator texts have German arguments or table entries, so German mode
    /// shows the whole dialog in English.
    /// </summary>
    public string AccessKeyGeneratorDialogTitle => Choose("Generate AccessKey", "Generowanie AccessKey");

    public string AccessKeyGeneratorWarningMessage => Choose(
        "Generating the key may involve additional charges. Press the generate button only if you are aware of this and consent to it.",
        "Wygenerowanie klucza może wiązać się z dodatkowymi opłatami. Naciśnij przycisk generowania tylko jeśli jesteś tego świadomy i wyrażasz zgodę.");

    public string AccessKeyGeneratorGenerateButton => Choose("Generate key", "Wygeneruj klucz");

    public string AccessKeyGeneratorKeyLabel => Choose("AccessKey", "AccessKey");

    public string AccessKeyGeneratorTachoReaderOption => "TachoReader";

    public string AccessKeyGeneratorFunctionsLabel => Choose("Generate a key for the functions below", "Wygeneruj klucz dla poniższych funkcji");

    /// <summary>
    /// The status code is printed with the invariant culture: 404 gives "Key generation error
    /// (404)" in English and "Błąd generowania klucza (404)" in Polish.
    /// </summary>
    public string AccessKeyGeneratorErrorWithCode(int statusCode)
        => Choose(
            $"Key generation error ({statusCode.ToString(CultureInfo.InvariantCulture)})",
            $"Błąd generowania klucza ({statusCode.ToString(CultureInfo.InvariantCulture)})");

    public string AccessKeyGeneratorMissingCredentials => Choose("Enter remote server user name and password in Settings first.", "Najpierw wpisz w Ustawieniach login i hasło serwera zdalnego.");

    public string AccessKeyGeneratorMissingIdentifiers => Choose("No IMEI or serial number is available for the selected device.", "Dla wybranego urządzenia nie ma dostępnego IMEI ani numeru seryjnego.");

    public string AccessKeyGeneratorSuccess => Choose("AccessKey generated successfully.", "AccessKey został wygenerowany.");

    public string AccessKeyGeneratorSuccessRepeated
        => Choose("Key generated successfully (repeated generation)", "Klucz wygenerowany poprawnie (kolejne generowanie)");

    public string AccessKeyGeneratorSuccessFirstTime
        => Choose("Key generated successfully (first generation)", "Klucz wygenerowany poprawnie (pierwsze generowanie)");

    /// <summary>
    /// Apart from Type, the history texts have no German arguments or table entries and appear in
    /// English in German mode.
    /// </summary>
    public string ConfigurationHistory => Choose("History", "Historia");

    public string ConfigurationHistoryTooltip => Choose(
        "Browse configurations historically saved to this device.",
        "Przeglądaj konfiguracje historycznie zapisywane do tego urządzenia.");

    public string ConfigurationHistoryType => Choose("Type", "Typ");

    public string ConfigurationHistoryIdentifier => Choose("Identifier", "Identyfikator");

    public string ConfigurationHistoryKindId => "ID";

    public string ConfigurationHistorySearch => Choose("Search", "Szukaj");

    public string ConfigurationHistoryDownload => Choose("Download", "Pobierz");

    public string ConfigurationHistoryDate => Choose("Date", "Data");

    public string ConfigurationHistoryAction => Choose("Action", "Akcja");

    public string ConfigurationHistoryEntries => Choose("Configuration history", "Historia konfiguracji");

    public string ConfigurationHistoryNoEntries => Choose("No configuration history found.", "Nie znaleziono historii konfiguracji.");

    /// <summary>
    /// Default interpolation formats count with the current culture, unlike the invariant
    /// formatting in ConfigurationWriteWarningsConfirmation. The Polish variant puts the number
    /// last: 12 gives "Wczytano wpisy historii konfiguracji: 12."
    /// </summary>
    public string ConfigurationHistoryEntriesLoaded(int count)
        => Choose($"Loaded {count} configuration history entries.", $"Wczytano wpisy historii konfiguracji: {count}.");

    public string ConfigurationHistoryIdentifierRequired => Choose(
        "Enter an identifier to search configuration history.",
        "Wpisz identyfikator, aby wyszukać historię konfiguracji.");

    public string ConfigurationHistoryDownloadNotImplemented => Choose(
        "Downloading selected historical configuration will be added in the next step.",
        "Pobieranie wybranej konfiguracji historycznej zostanie dodane w kolejnym kroku.");

    /// <summary>
    /// Read, Upgrade and Background upgrade are table keys. Changed below is not and stays English
    /// in German mode.
    /// </summary>
    public string FirmwareRead => Choose("Read", "Odczyt");

    public string FirmwareUpgrade => Choose("Upgrade", "Aktualizuj");

    public string FirmwareBackgroundUpgrade => Choose("Background upgrade", "Aktualizacja w tle");

    public string FirmwareChangedBadge => Choose("Changed", "Zmiana");

    /// <summary>
    /// Puts the two values on separate lines: "1.0" and "1.1" give "Previous: 1.0" and "Current:
    /// 1.1" on two lines.
    /// </summary>
    public string FirmwareChangedTooltip(string previousValue, string currentValue)
        => Choose($"Previous: {previousValue}\nCurrent: {currentValue}", $"Poprzednio: {previousValue}\nAktualnie: {currentValue}");

    public string FirmwareBackgroundUpgradeTooltip => Choose("Request a background firmware update", "Zleć aktualizację firmware w tle");

    public string FirmwareClear => Choose("Clear", "Wyczyść");

    public string FirmwareDallas => "Dallas";

    /// <summary>
    /// The English key here is Extension upgrade, while the table only holds Upgrade extension, so
    /// German mode shows this label in English; ExtensionUpgradeTitle below is translated.
    /// </summary>
    public string FirmwareExtensionUpgrade => Choose("Extension upgrade", "Aktualizacja przystawki");

    public string FirmwareReadTooltip => Choose("Read the current device status", "Odczytaj aktualny stan pracy urządzenia");

    public string FirmwareUpgradeTooltip => Choose("Upgrade the device firmware", "Zaktualizuj firmware urządzenia");

    /// <summary>
    /// The item labels BlackBox and Configuration are literal English in both the English and
    /// Polish text. The text has no German entry, so German mode shows the English tooltip.
    /// </summary>
    public string FirmwareClearTooltip => Choose(
        "Clear selected data from the device:\n- BlackBox - measurement data\n- Configuration - configuration",
        "Wyczyść określone dane z urządzenia:\n- BlackBox - dane pomiarowe\n- Configuration - konfigurację");

    public string FirmwareDallasTooltip => Choose("Write the Dallas list to the device", "Zapisz do urządzenia listę pastylek Dallas");

    public string FirmwareExtensionUpgradeTooltip => Choose("Upgrade the extension firmware", "Zaktualizuj firmware w przystawce");

    /// <summary>
    /// Batch Dallas upload is a table key and becomes Dallas-Gruppenaktualisierung.
    /// </summary>
    public string DallasBatchTitle => Choose("Batch Dallas upload", "Grupowa aktualizacja Dallas");

    /// <summary>
    /// The elapsed text arrives already formatted and is inserted unchanged. Being interpolated, it
    /// falls back to English in German mode.
    /// </summary>
    public string DallasBatchElapsed(string elapsed)
        => Choose($"Elapsed: {elapsed}", $"Czas: {elapsed}");

    /// <summary>
    /// The thread count uses default current-culture interpolation, so 8 gives "Threads: 8".
    /// </summary>
    public string DallasBatchThreads(int threads)
        => Choose($"Threads: {threads}", $"Wątki: {threads}");

    public string DallasBatchStart => Choose("Start", "Start");

    public string DallasBatchRetry => Choose("Retry", "Ponów");

    public string DallasBatchCancel => Choose("Cancel", "Anuluj");

    public string DallasBatchClose => Choose("Close", "Zamknij");

    /// <summary>
    /// Each batch report label and the status words down to Failed are exact table keys, so the
    /// report and its row states are translated in German mode.
    /// </summary>
    public string BatchJobSaveReport => Choose("Save report", "Zapisz raport");

    public string BatchJobReportTitle => Choose("Batch job report", "Raport zadania grupowego");

    public string BatchJobReportSubject => Choose("Subject", "Temat");

    /// <summary>
    /// Polish uses Start both for this label and for DallasBatchStart, while German gives Gestartet
    /// here and Start there, because the two English keys differ.
    /// </summary>
    public string BatchJobReportStarted => Choose("Started", "Start");

    public string BatchJobReportFinished => Choose("Finished", "Koniec");

    public string BatchJobReportSaved => Choose("Saved", "Zapisano");

    public string BatchJobReportDevices => Choose("Devices", "Urządzenia");

    public string BatchJobDallasFile => Choose("Dallas file", "Plik Dallas");

    public string BatchJobConfiguration => Choose("Configuration", "Konfiguracja");

    public string BatchJobNewConfiguration => Choose("New", "Nowa");

    public string BatchJobRunning => Choose("Running", "Trwa");

    public string DallasBatchPending => Choose("Pending", "Oczekuje");

    public string DallasBatchSuccess => Choose("Success", "Sukces");

    public string DallasBatchFailed => Choose("Failed", "Błąd");

    /// <summary>
    /// A fixed literal; the BlackBox option reads the same in every language.
    /// </summary>
    public string FirmwareClearBlackBox => "BlackBox";

    public string FirmwareClearConfiguration => Choose("Configuration", "Konfiguracja");

    public string FirmwareSearchPlaceholder => Choose("Search firmware...", "Szukaj firmware...");

    public string ParametersRead => Choose("Read", "Odczyt");

    public string ParametersReadTooltip => Choose("Read the latest parameters sent to the server", "Pobierz ostatnie parametry wysłane na serwer");

    public string ParametersSearchPlaceholder => Choose("Search parameters...", "Szukaj parametrów...");

    /// <summary>
    /// The debug and log toggle labels, buttons and tooltips in this group are all table keys.
    /// </summary>
    public string DebugEnable => Choose("Enable debug", "Włącz debug");

    public string DebugPause => Choose("Pause debug", "Wstrzymaj debug");

    public string LogEnable => Choose("Enable log", "Włącz log");

    public string LogPause => Choose("Pause log", "Wstrzymaj log");

    public string DebugClear => Choose("Clear", "Wyczyść");

    public string DebugSave => Choose("Save", "Zapisz");

    public string DebugEnableTooltip => Choose(
        "Enable or disable debug messages from the locally connected device",
        "Włącz lub wyłącz komunikaty debug urządzenia podłączonego lokalnie");

    public string DebugClearTooltip => Choose("Clear the log window", "Wyczyść okno logowania");

    public string DebugSaveTooltip => Choose("Save log data to a file", "Zapisz dane logowania do pliku");

    /// <summary>
    /// Each advanced-tab label and tooltip down to AdvancedRemoteOnlyInfo has a table entry.
    /// </summary>
    public string AdvancedPlaceholder => Choose("Select advanced operation", "Wybierz operację zaawansowaną");

    public string AdvancedSet => Choose("Set", "Ustaw");

    public string AdvancedGet => Choose("Get", "Pobierz");

    public string AdvancedClear => Choose("Clear", "Wyczyść");

    public string AdvancedSetTooltip => Choose("Send a command to the device", "Wyślij rozkaz do urządzenia");

    public string AdvancedGetTooltip => Choose("Read command parameters from the device", "Odczytaj parametry rozkazu z urządzenia");

    public string AdvancedClearTooltip => Choose("Clear the command window", "Wyczyść okno poleceń");

    public string AdvancedRemoteOnlyInfo => Choose("Advanced functions are available only for remote devices.", "Funkcje zaawansowane są dostępne tylko dla urządzeń zdalnych.");

    /// <summary>
    /// The version is inserted as given; German mode shows the English sentence because the text
    /// cannot match a key.
    /// </summary>
    public string AdvancedOperationAvailableFromFirmware(string version)
        => Choose($"Available from firmware version {version}.", $"Dostępne od wersji firmware {version}.");

    public string AdvancedOperationNotSupportedForFamily => Choose("This command is not supported by the current device family.", "To polecenie nie jest wspierane przez bieżącą rodzinę urządzenia.");

    public string Ok => "OK";

    public string Cancel => Choose("Cancel", "Anuluj");

    /// <summary>
    /// Operation canceled has no table entry, so it stays English in German mode, while Cancelling
    /// below maps to Abbrechen...
    /// </summary>
    public string OperationCanceled => Choose("Operation canceled.", "Operacja anulowana.");

    /// <summary>
    /// Device names make each of these progress messages unique, so in German mode none of them
    /// matches the table and they all appear in English.
    /// </summary>
    public string RestartingDevice(string deviceName)
        => Choose($"Restarting {deviceName}...", $"Restartowanie {deviceName}...");

    public string Retry => Choose("Retry", "Ponów");

    public string Cancelling => Choose("Cancelling...", "Anulowanie...");

    /// <summary>
    /// Same wording as DallasBatchElapsed; the elapsed text arrives preformatted.
    /// </summary>
    public string Elapsed(string elapsed)
        => Choose($"Elapsed: {elapsed}", $"Czas: {elapsed}");

    public string UploadingDallasToDevice(string deviceName)
        => Choose($"Uploading Dallas to {deviceName}", $"Wgrywanie Dallas do {deviceName}");

    public string UploadingFirmwareToDevice(string firmwareLabel, string deviceName)
        => Choose($"Uploading firmware {firmwareLabel} to {deviceName}", $"Wgrywanie firmware {firmwareLabel} do {deviceName}");

    /// <summary>
    /// Version label and device name are inserted as given in both variants. German mode falls back
    /// to English.
    /// </summary>
    public string UploadingFirmwareBackgroundUpgradeToDevice(string versionLabel, string deviceName)
        => Choose($"Issuing background firmware upgrade to version {versionLabel} for {deviceName}", $"Wydawanie polecenia aktualizacji firmware w tle do wersji {versionLabel} dla {deviceName}");

    public string FirmwareBackgroundUpgradeRequested(string versionLabel, string deviceName)
        => Choose($"Background firmware upgrade to version {versionLabel} requested for {deviceName}.", $"Zlecono aktualizację firmware w tle do wersji {versionLabel} dla {deviceName}.");

    public string FirmwareBackgroundUpgradeCanceled(string deviceName)
        => Choose($"Background firmware upgrade canceled for {deviceName}.", $"Anulowano aktualizację firmware w tle dla {deviceName}.");

    /// <summary>
    /// Each extension dialog label is a table key; Get becomes Lesen and Upgrade becomes
    /// Aktualisieren.
    /// </summary>
    public string ExtensionUpgradeTitle => Choose("Upgrade extension", "Aktualizacja przystawki");

    public string ExtensionLabel => Choose("Extension", "Przystawka");

    public string ExtensionGet => Choose("Get", "Pobierz");

    public string ExtensionStatusPlaceholder => Choose("Extension status", "Status przystawki");

    public string ExtensionClose => Choose("Close", "Zamknij");

    public string ExtensionUpgrade => Choose("Upgrade", "Aktualizuj");

    public string ConfigurationSourceWarningDevice(string name, string identifier)
        => Choose($"This is not a configuration from this device (read from {name}).", $"To nie jest konfiguracja z tego urządzenia (pobrana z {name}).");

    public string ConfigurationSourceWarningImported(string name)
        => Choose($"This is not a configuration from this device (imported from {name}).", $"To nie jest konfiguracja z tego urządzenia (zaimportowana z {name}).");

    /// <summary>
    /// A plain sentence with no table key, so German mode shows English.
    /// </summary>
    public string ConfigurationSourceWarningNew
        => Choose("This is not a configuration from this device (new configuration).", "To nie jest konfiguracja z tego urządzenia (nowa konfiguracja).");

    /// <summary>
    /// Both log options are table keys and translate in German mode.
    /// </summary>
    public string LogIncludeServerCommunication => Choose("Include server communication", "Uwzględnij komunikację z serwerem");

    public string LogEnableOnStartup => Choose("Enable on startup", "Włączaj przy starcie");

    public string Close => Choose("Close", "Zamknij");

    public string SettingsLoad => Choose("Load", "Wczytaj");

    public string SettingsSave => Choose("Save", "Zapisz");

    public string SettingsServer => Choose("Server", "Serwer");

    public string SettingsRepository => Choose("Repository", "Repozytorium");

    /// <summary>
    /// Connection-type, TLS and certificate texts have no table entries and show in English in
    /// German mode.
    /// </summary>
    public string SettingsConnectionType => Choose("Connection type", "Typ połączenia");

    public string SettingsConnectionTypePlainText => Choose("Plain text", "Tekst jawny");

    public string SettingsConnectionTypeTls => Choose("TLS", "TLS");

    public string SettingsTrustedThumbprint => Choose("Trusted certificate thumbprint", "Zaufany thumbprint certyfikatu");

    public string TrustServerCertificateTitle => Choose("Trust server certificate", "Zaufaj certyfikatowi serwera");

    /// <summary>
    /// Uses Environment.NewLine rather than \n, so the breaks follow the platform convention. Each
    /// blank line between the host sentence, subject, thumbprint and question is two NewLines. The
    /// words Subject and Thumbprint stay English in the Polish variant, and German mode shows
    /// English because the text contains the host.
    /// </summary>
    public string TrustServerCertificateMessage(string host, string subject, string thumbprint)
        => Choose(
            $"The TLS certificate presented by {host} is not trusted by the system.{Environment.NewLine}{Environment.NewLine}Subject:{Environment.NewLine}{subject}{Environment.NewLine}{Environment.NewLine}Thumbprint:{Environment.NewLine}{thumbprint}{Environment.NewLine}{Environment.NewLine}Do you want to trust this certificate on this computer?",
            $"Certyfikat TLS przedstawiony przez {host} nie jest zaufany w systemie.{Environment.NewLine}{Environment.NewLine}Subject:{Environment.NewLine}{subject}{Environment.NewLine}{Environment.NewLine}Thumbprint:{Environment.NewLine}{thumbprint}{Environment.NewLine}{Environment.NewLine}Czy chcesz zaufać temu certyfikatowi na tym komputerze?");

    public string TrustServerCertificateAccept => Choose("Trust", "Zaufaj");

    /// <summary>
    /// Address, Port, User, Password and the remaining connection and appearance labels down to
    /// Theme are table keys.
    /// </summary>
    public string SettingsAddress => Choose("Address", "Adres");

    public string SettingsPort => Choose("Port", "Port");

    public string SettingsUser => Choose("User", "Użytkownik");

    public string SettingsPassword => Choose("Password", "Hasło");

    public string SettingsPreferredLocalMelmetra => Choose("Preferred local Melmetra", "Domyślny lokalny Melmetra");

    public string SettingsLocalConnection => Choose("Local connection", "Połączenie lokalne");

    public string SettingsSpeed => Choose("Speed", "Prędkość");

    public string SettingsAppearance => Choose("Appearance", "Wygląd");

    public string SettingsTheme => Choose("Theme", "Motyw");

    /// <summary>
    /// Its English text, Versions and updates, is a table key and becomes Versionen und
    /// Aktualisierungen.
    /// </summary>
    public string SettingsCatalog => Choose("Versions and updates", "Wersje i aktualizacje");

    public string SettingsApplicationVersion => Choose("Application version", "Wersja programu");

    public string SettingsApplicationAvailableVersion => Choose("Available version", "Dostepna wersja");

    /// <summary>
    /// Download is not a table key, so German mode shows it in English.
    /// </summary>
    public string SettingsApplicationDownloadUpdate => Choose("Download", "Pobierz");

    public string SettingsCatalogCurrentVersion => Choose("Product definitions version", "Wersja definicji produktów");

    public string SettingsCatalogAvailableVersion => Choose("Available version", "Dostępna wersja");

    public string SettingsCatalogUpdate => Choose("Update", "Aktualizuj");

    /// <summary>
    /// The clear-installed texts have no table entries and remain English in German mode.
    /// </summary>
    public string SettingsCatalogClearInstalled => Choose("Clear installed product definitions", "Wyczysc zainstalowane definicje produktow");

    public string CatalogClearingInstalled => Choose("Clearing installed product definitions...", "Czyszczenie zainstalowanych definicji produktow...");

    public string CatalogClearedInstalled => Choose("Installed product definitions were cleared. The bundled version is now active.", "Zainstalowane definicje produktow zostaly usuniete. Aktywna jest teraz wersja wbudowana.");

    /// <summary>
    /// The four version-state labels are table keys; for example, Not checked becomes Nicht
    /// geprueft.
    /// </summary>
    public string CatalogVersionBuiltIn => Choose("Built-in package", "Pakiet wbudowany");

    public string CatalogVersionChecking => Choose("Checking...", "Sprawdzanie...");

    public string CatalogVersionUnavailable => Choose("Unavailable", "Niedostępna");

    public string CatalogVersionNotChecked => Choose("Not checked", "Nie sprawdzono");

    public string CatalogUpdateDialogTitle => Choose("Product definitions update", "Aktualizacja definicji produktów");

    /// <summary>
    /// In German mode this text is caught by the prefix branch in TranslateToGerman, which returns
    /// a fixed German sentence.
    /// </summary>
    public string CatalogUpdateDialogMessage => Choose(
        "A newer product definitions package is available on the server. Do you want to install it now?",
        "Na serwerze jest dostępna nowsza paczka definicji produktów. Czy chcesz zainstalować ją teraz?");

    /// <summary>
    /// Does not start with the phrase the prefix branch looks for and contains the version, so
    /// German mode shows the English question.
    /// </summary>
    public string CatalogUpdateDialogMessageWithVersion(string version)
        => Choose(
            $"Product definitions version {version} is available on the server. Do you want to install it now?",
            $"Na serwerze jest dostępna wersja definicji produktów {version}. Czy chcesz ją zainstalować teraz?");

    /// <summary>
    /// The updating, in-progress, success and failure texts are table keys and translate in German
    /// mode.
    /// </summary>
    public string CatalogUpdating => Choose("Updating product definitions...", "Aktualizacja definicji produktów...");

    /// <summary>
    /// The version is inserted as given; German mode falls back to English.
    /// </summary>
    public string CatalogUpdatedTo(string version)
        => Choose($"Product definitions updated to {version}.", $"Definicje produktów zaktualizowano do wersji {version}.");

    public string CatalogUpdateInProgress => Choose("The update is in progress. Please wait...", "Aktualizacja trwa. Proszę czekać...");

    public string CatalogUpdateSucceeded => Choose("Product definitions were updated successfully.", "Definicje produktów zostały zaktualizowane pomyślnie.");

    public string CatalogUpdateFailed => Choose("Product definitions update failed. See the application log for details.", "Aktualizacja definicji produktów nie powiodła się. Sprawdź log aplikacji.");

    /// <summary>
    /// The version is appended after the translated header, so German mode still finds the header
    /// in TranslateToGerman.
    /// </summary>
    public string CatalogUpdateAvailableHeaderWithVersion(string version)
        => $"{Choose("Product definitions update available", "Dostępna aktualizacja definicji produktów")}: {version}";

    /// <summary>
    /// Matched whole by the table, so German mode shows the translated sentence.
    /// </summary>
    public string CatalogUpdateCheckFinished => Choose("Product definitions update check finished.", "Sprawdzanie aktualizacji definicji produktów zakończone.");

    public string MainRefresh => Choose("Refresh", "Odśwież");

    /// <summary>
    /// The application update dialog texts have no table entries; only the header and the
    /// check-finished message are translated.
    /// </summary>
    public string ApplicationUpdateDialogTitle => Choose("Application update", "Aktualizacja programu");

    public string ApplicationUpdateDialogMessageWithVersion(string version)
        => Choose(
            $"Application version {version} is available. Do you want to download the installer?",
            $"Dostepna jest wersja programu {version}. Czy chcesz pobrac instalator?");

    public string WhatsNewDialogTitleWithVersion(string version)
        => Choose($"What's new in version {version}", $"Co nowego w wersji {version}");

    public string ApplicationUpdateDownloadStarted(string version)
        => Choose($"Opening installer download for application version {version}.", $"Otwieranie pobierania instalatora wersji programu {version}.");

    public string ApplicationUpdateDownloadUnavailable => Choose("Application update download URL is unavailable.", "Adres pobierania aktualizacji programu jest niedostepny.");

    /// <summary>
    /// Built like CatalogUpdateAvailableHeaderWithVersion.
    /// </summary>
    public string ApplicationUpdateAvailableHeaderWithVersion(string version)
        => $"{Choose("Application update available", "Dostępna aktualizacja programu")}: {version}";

    public string ApplicationUpdateCheckFinished => Choose("Application update check finished.", "Sprawdzanie aktualizacji programu zakończone.");

    /// <summary>
    /// Both batch-mode texts pass German directly, so the table is bypassed.
    /// </summary>
    public string MainBatchMode => Choose("Batch mode", "Tryb batch", "Batch-Modus");

    public string MainBatchModeTooltip => Choose("Toggle batch mode", "Przełącz tryb batch", "Batch-Modus umschalten");

    public string MainSettings => Choose("Settings", "Ustawienia");

    /// <summary>
    /// Each management heading and subtitle is a table key.
    /// </summary>
    public string LocalManagement => Choose("Local management", "Zarządzanie lokalne");

    public string LocalManagementSubtitle => Choose("USB and COM devices", "Urządzenia USB i COM");

    public string RemoteManagement => Choose("Remote management", "Zarządzanie zdalne");

    public string RemoteManagementSubtitle => Choose("Devices visible through server", "Urządzenia widoczne przez serwer");

    /// <summary>
    /// The baud rate uses default current-culture interpolation: 115200 gives "Serial port at
    /// 115200" and "Port szeregowy 115200".
    /// </summary>
    public string LocalSerialSubtitle(int baudRate)
        => Choose($"Serial port at {baudRate}", $"Port szeregowy {baudRate}");

    /// <summary>
    /// The description, hint and status labels down to Disconnected are all table keys.
    /// </summary>
    public string LocalSerialDescription => Choose("Local serial device", "Lokalne urządzenie szeregowe");

    public string LocalUsbDescription => Choose("Local USB HID recovery device", "Lokalne urządzenie odzyskiwania USB HID");

    public string ProbeOnSelection => Choose("Probe on selection", "Odczyt po wybraniu");

    public string Available => Choose("Available", "Dostępne");

    public string UsbHidSubtitle => Choose("USB HID recovery device", "Urządzenie odzyskiwania USB HID");

    public string DoubleClickHintRemote => Choose("Double click to read current tab data", "Dwukliknij, aby odczytać dane bieżącej zakładki");

    public string DoubleClickHintLocal => Choose("Double click to read all configuration and parameters", "Dwukliknij, aby odczytać całą konfigurację i parametry");

    public string Ready => Choose("Ready", "Gotowe");

    public string Disconnected => Choose("Disconnected", "Rozłączono");

    /// <summary>
    /// The three status sentences here are matched whole by the table, so their punctuation must
    /// stay as written.
    /// </summary>
    public string SelectDeviceNodeToChooseTarget => Choose("Select a device node to choose a target.", "Wybierz węzeł urządzenia, aby wskazać cel.");

    public string RefreshingWorkspace => Choose("Refreshing workspace...", "Odświeżanie obszaru roboczego...");

    public string RemoteServerResponseTimeout => Choose("Timed out while waiting for remote server response.", "Przekroczono limit czasu oczekiwania na odpowiedź serwera zdalnego.");

    /// <summary>
    /// Mode and device name are inserted as given. German mode falls back to English because the
    /// result matches no key.
    /// </summary>
    public string WritingConfigurationFor(string mode, string deviceName)
        => Choose($"Writing configuration ({mode}) for {deviceName}...", $"Zapisywanie konfiguracji ({mode}) dla {deviceName}...");

    public string ImportingConfigurationFromRepository(string fileName)
        => Choose($"Importing configuration {fileName} from repository...", $"Importowanie konfiguracji {fileName} z repozytorium...");

    /// <summary>
    /// Parameterless methods rather than properties, yet they behave the same. None of them has a
    /// table entry, so German mode shows English.
    /// </summary>
    public string WritingConfiguration() => Choose("Writing configuration...", "Zapisywanie konfiguracji...");

    public string LoadingConfiguration() => Choose("Loading configuration...", "Wczytywanie konfiguracji...");

    public string LoadingFirmware() => Choose("Loading firmware...", "Wczytywanie firmware...");

    public string LoadingParameters() => Choose("Loading parameters...", "Wczytywanie parametrów...");

    public string LoadingConfigurationFor(string deviceName)
        => Choose($"Loading configuration from {deviceName}...", $"Wczytywanie konfiguracji z {deviceName}...");

    public string LoadingFirmwareFor(string deviceName)
        => Choose($"Loading firmware from {deviceName}...", $"Wczytywanie firmware z {deviceName}...");

    public string LoadingParametersFor(string deviceName)
        => Choose($"Loading parameters from {deviceName}...", $"Wczytywanie parametrów z {deviceName}...");

    /// <summary>
    /// These status sentences are matched whole by the table and translate in German mode.
    /// </summary>
    public string DeviceListRefreshed => Choose("Device list refreshed.", "Lista urządzeń odświeżona.");

    public string SelectDeviceInExplorerFirst => Choose("Select a device in Device explorer first.", "Najpierw wybierz urządzenie w Device explorer.");

    public string SelectRemoteDeviceInExplorerFirst => Choose("Select a remote device in Device explorer first.", "Najpierw wybierz urządzenie zdalne w Device explorer.");

    public string AvailableOnlyInRemoteMode => Choose("Available only in remote mode.", "Dostępne tylko w trybie zdalnym.");

    public string TransmissionModeOnlyRemote => Choose("Transmission mode can be changed only for remote server devices.", "Tryb transmisji można zmieniać tylko dla urządzeń serwera zdalnego.");

    public string AnotherOperationInProgress => Choose("Another operation is already in progress.", "Inna operacja jest już w toku.");

    public string SelectAdvancedOperationFirst => Choose("Select an advanced operation first.", "Najpierw wybierz operację zaawansowaną.");

    public string CannotReadThisParameter => Choose("Can not read this parameter.", "Nie można odczytać tego parametru.");

    public string CannotWriteThisParameter => Choose("Can not write this parameter.", "Nie można zapisać tego parametru.");

    /// <summary>
    /// The upper bound 4294967295 is the largest 32-bit unsigned value, and the input is shown
    /// inside escaped quotes. Input abc with count 2 gives "Invalid input "abc": expected 2 whole
    /// number(s) from 0 to 4294967295, separated by commas." The German variant is explicit, so it
    /// is translated despite the interpolation.
    /// </summary>
    public string AdvancedInputInvalid(string input, int count)
        => Choose(
            $"Invalid input \"{input}\": expected {count} whole number(s) from 0 to 4294967295, separated by commas.",
            $"Błędne dane \"{input}\": oczekiwana liczba wartości: {count}; liczby całkowite od 0 do 4294967295, oddzielone przecinkami.",
            $"Ungueltige Eingabe \"{input}\": erwartet {count} ganze Zahl(en) von 0 bis 4294967295, durch Kommas getrennt.");

    /// <summary>
    /// This sentence has no table key and stays English in German mode; the cleared, written and
    /// read notices that follow are table keys.
    /// </summary>
    public string AdvancedOperationNotSupportedForFirmware => Choose("This command is not supported by the current firmware.", "To polecenie nie jest wspierane przez aktualne firmware.");

    public string NoFirmwareRowSelected => Choose("No firmware row selected.", "Nie wybrano wiersza firmware.");

    public string ConfigurationListCleared => Choose("Configuration list cleared.", "Lista konfiguracji wyczyszczona.");

    public string ApplicationLogCleared => Choose("Application log cleared.", "Log aplikacji wyczyszczony.");

    public string DeviceDebugConsoleCleared => Choose("Device debug console cleared.", "Konsola debug urządzenia wyczyszczona.");

    public string AdvancedExchangeLogCleared => Choose("Advanced exchange log cleared.", "Log wymiany zaawansowanej wyczyszczony.");

    public string AdvancedParameterWritten => Choose("Advanced parameter written.", "Parametr zaawansowany zapisany.");

    public string AdvancedParameterRead => Choose("Advanced parameter read.", "Parametr zaawansowany odczytany.");

    /// <summary>
    /// Endpoint text is appended after the word, so "COM3" gives "Local COM3" or "Lokalnie COM3".
    /// It stays English in German mode.
    /// </summary>
    public string LocalConnectionSummary(string endpoint)
        => Choose($"Local {endpoint}", $"Lokalnie {endpoint}");

    public string UsbConnectionSummary => Choose("Local USB HID", "Lokalnie USB HID");

    public string RemoteConnectionSummary(string endpoint)
        => Choose($"Remote {endpoint}", $"Zdalnie {endpoint}");

    /// <summary>
    /// The name leads the sentence; "X" gives "X is already present in the configuration list."
    /// </summary>
    public string AlreadyPresentInConfiguration(string name)
        => Choose($"{name} is already present in the configuration list.", $"{name} jest już na liście konfiguracji.");

    public string AddedLocallyUseWrite(string name)
        => Choose($"{name} added locally. Use Write to send staged changes to the device.", $"{name} dodano lokalnie. Użyj Zapis, aby wysłać przygotowane zmiany do urządzenia.");

    /// <summary>
    /// The names arrive as one preformatted string and are inserted unchanged.
    /// </summary>
    public string WriteNotAvailableFor(string names)
        => Choose($"Write is not available yet for: {names}.", $"Zapis nie jest jeszcze dostępny dla: {names}.");

    public string ValidationFailedFor(string names)
        => Choose($"Validation failed for: {names}.", $"Walidacja nie powiodła się dla: {names}.");

    /// <summary>
    /// Device name comes first and mode last in both variants. German mode shows English.
    /// </summary>
    public string ConfigurationWrittenFor(string deviceName, string mode)
        => Choose($"Configuration written for {deviceName} using {mode}.", $"Konfiguracja zapisana dla {deviceName} w trybie {mode}.");

    public string RestartCommandSent(string deviceName)
        => Choose($"Restart command sent to {deviceName}.", $"Polecenie restartu wysłane do {deviceName}.");

    public string ConfigurationExportedTo(string fileName)
        => Choose($"Configuration exported to {fileName}.", $"Konfiguracja wyeksportowana do {fileName}.");

    public string ConfigurationWriteModeSetTo(string mode)
        => Choose($"Configuration write mode set to {mode}.", $"Tryb zapisu konfiguracji ustawiony na {mode}.");

    public string ConfigurationImportModeSetTo(string mode)
        => Choose($"Configuration import mode set to {mode}.", $"Tryb importu konfiguracji ustawiony na {mode}.");

    public string ConfigurationExportedToRepositoryAs(string fileName)
        => Choose($"Configuration exported to repository as {fileName}.", $"Konfiguracja wyeksportowana do repozytorium jako {fileName}.");

    public string ConfigurationDeletedFromRepository(string fileName)
        => Choose($"Configuration {fileName} deleted from repository.", $"Konfiguracja {fileName} usunięta z repozytorium.");

    public string ModeChangedTo(string mode, string deviceName)
        => Choose($"Mode changed to {mode} for {deviceName}.", $"Tryb zmieniony na {mode} dla {deviceName}.");

    public string DisconnectCommandSent(string deviceName)
        => Choose($"Disconnect command sent to {deviceName}.", $"Polecenie rozłączenia wysłane do {deviceName}.");

    /// <summary>
    /// File and device names are inserted unchanged; the upload, cancel and Dallas messages that
    /// follow are built the same way.
    /// </summary>
    public string UploadingFirmwareTo(string fileName, string deviceName)
        => Choose($"Uploading firmware {fileName} to {deviceName}...", $"Wgrywanie firmware {fileName} do {deviceName}...");

    public string FirmwareUploadedTo(string fileName, string deviceName)
        => Choose($"Firmware {fileName} uploaded to {deviceName}.", $"Firmware {fileName} wgrane do {deviceName}.");

    public string FirmwareUploadCanceled(string deviceName)
        => Choose($"Firmware upload canceled for {deviceName}.", $"Wgrywanie firmware anulowane dla {deviceName}.");

    public string UploadingDallasTo(string fileName, string deviceName)
        => Choose($"Uploading Dallas {fileName} to {deviceName}...", $"Wgrywanie Dallas {fileName} do {deviceName}...");

    public string DallasUploadedTo(string fileName, string deviceName)
        => Choose($"Dallas {fileName} uploaded to {deviceName}.", $"Dallas {fileName} wgrane do {deviceName}.");

    public string DallasUploadCanceled(string deviceName)
        => Choose($"Dallas upload canceled for {deviceName}.", $"Wgrywanie Dallas anulowane dla {deviceName}.");

    /// <summary>
    /// Each read and write cancellation notice takes only the device name and falls back to English
    /// in German mode.
    /// </summary>
    public string ConfigurationReadCanceled(string deviceName)
        => Choose($"Configuration read canceled for {deviceName}.", $"Anulowano odczyt konfiguracji dla {deviceName}.");

    public string ConfigurationWriteCanceled(string deviceName)
        => Choose($"Configuration write canceled for {deviceName}.", $"Anulowano zapis konfiguracji dla {deviceName}.");

    public string FirmwareReadCanceled(string deviceName)
        => Choose($"Firmware read canceled for {deviceName}.", $"Anulowano odczyt firmware dla {deviceName}.");

    public string ParametersReadCanceled(string deviceName)
        => Choose($"Parameters read canceled for {deviceName}.", $"Anulowano odczyt parametrów dla {deviceName}.");

    public string ClearingDataOn(string deviceName)
        => Choose($"Clearing data on {deviceName}...", $"Czyszczenie danych na {deviceName}...");

    public string BlackBoxClearedOn(string deviceName)
        => Choose($"BlackBox data cleared on {deviceName}.", $"Dane BlackBox wyczyszczone na {deviceName}.");

    public string SettingsClearedOn(string deviceName)
        => Choose($"Settings cleared on {deviceName}.", $"Konfiguracja wyczyszczona na {deviceName}.");

    /// <summary>
    /// The file name is inserted as given; the saved, loaded and restored notices all stay English
    /// in German mode.
    /// </summary>
    public string SettingsSavedTo(string fileName)
        => Choose($"Settings saved to {fileName}.", $"Ustawienia zapisane do {fileName}.");

    public string SettingsLoadedFrom(string fileName)
        => Choose($"Settings loaded from {fileName}.", $"Ustawienia wczytane z {fileName}.");

    public string ConfigurationLoadedFor(string deviceName)
        => Choose($"Configuration loaded for {deviceName}.", $"Konfiguracja odczytana dla {deviceName}.");

    public string FirmwareLoadedFor(string deviceName)
        => Choose($"Firmware loaded for {deviceName}.", $"Firmware odczytane dla {deviceName}.");

    public string ParametersLoadedFor(string deviceName)
        => Choose($"Parameters loaded for {deviceName}.", $"Parametry odczytane dla {deviceName}.");

    public string ConfigurationImportedFrom(string sourceName)
        => Choose($"Configuration imported from {sourceName}.", $"Konfiguracja zaimportowana z {sourceName}.");

    /// <summary>
    /// The device-loaded and imported labels differ in Polish by verb (Wczytano, Zaimportowano),
    /// each with the source name inserted last.
    /// </summary>
    public string ConfigurationDetailsSourceDevice(string sourceName)
        => Choose($"Loaded from device: {sourceName}", $"Wczytano z urządzenia: {sourceName}");

    public string ConfigurationDetailsSourceImported(string sourceName)
        => Choose($"Imported from: {sourceName}", $"Zaimportowano z: {sourceName}");

    /// <summary>
    /// Fixed label with no table entry, so German mode shows Created in the application.
    /// </summary>
    public string ConfigurationDetailsSourceNew => Choose("Created in the application", "Utworzono w aplikacji");

    public string ConfigurationDetailsSourceUnknown => Choose("No source information", "Brak informacji o źródle");

    /// <summary>
    /// The file name is inserted as given, and German mode shows the English sentence.
    /// </summary>
    public string RestoredLastSettingsFrom(string fileName)
        => Choose($"Restored last settings from {fileName}.", $"Przywrócono ostatnie ustawienia z {fileName}.");
}
