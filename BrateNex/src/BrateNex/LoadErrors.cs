using System.Text.Json;

namespace BrateNex;

// Maps a raw model-load exception to a plain-language reason; the flattened
// exception text stays in Detail.
public static class LoadErrors
{
    const string driver = "Aktualizujte prosím ovladač grafiky ze stránek výrobce (Intel, AMD nebo NVIDIA).";

    // graphics is the active device (e.g. "Intel(R) Iris(R) Xe"), or "" if
    // nothing was selected.
    public static LoadError Describe(Exception error, string graphics)
    {
        // Matching runs over the messages of the whole inner-exception chain, so a cause buried
        // deep still selects its code.
        var detail = flatten(error);
        var has = (string part) => detail.Contains(part, StringComparison.OrdinalIgnoreCase);
        var make = (string code, string message) => new LoadError(code, message, detail);

        // "RK1828" also matches "RK1828 accelerator failed" etc., but the E6xx
        // codes check the specific lost/busy/memory phrases first, so the
        // catch-all at the end never shadows them.
        var card = graphics.Length > 0 ? $" ({graphics})" : "";

        if (has("HModel") && has("newer HELIBOT"))
            return make("E104", "Model potřebuje novější verzi aplikace HELIBOT. Aktualizujte aplikaci.");

        if (has("HModel") || has("config.json") || has("safetensors")
            || has("tokenizer.json") || has("RK1828 model file"))
            return make("E102", "Soubor modelu chybí nebo je poškozený. Stáhněte nebo zkopírujte model znovu.");

        // "is not supported" without Gemma or an RK1828 model falls through, so it can still match
        // E604 below.
        if (has("is not supported"))
        {
            if (has("Gemma") || has("RK1828 model"))
                return make("E103", "Tento model engine HELIBOT nepodporuje.");
        }

        // Presence / firmware / busy checks first: they must win over the
        // generic card-unavailable catch-all below.
        if (has("RK1828 was not found"))
            return make("E601", "Karta RK1828 nebyla nalezena. Zkontrolujte, že je připojená a má nainstalovaný ovladač.");

        if (has("RK1828 firmware is not running"))
            return make("E602", "Na kartě RK1828 neběží firmware. Restartujte počítač nebo kartu znovu připojte.");

        if (has("RK1828 is used by another application"))
            return make("E603", "Kartu RK1828 právě používá jiná aplikace (například služba rknn3_transfer_proxy). Ukončete ji a načtěte model znovu.");

        if (has("RK1828") && has("is not supported"))
            return make("E604", "Tuto verzi ovladače nebo firmwaru karty RK1828 HELIBOT nepodporuje.");

        // A card removed mid-session gets its own code; "released" is E609.
        if (has("RK1828 was disconnected"))
            return make("E606", "Karta RK1828 byla odpojena. Po připojení se model načte znovu.");

        if (has("RK1828 was released"))
            return make("E609", "Karta RK1828 je uvolněná k odpojení. Pro další použití klikněte v nastavení akcelerátoru na Restartovat.");

        if (has("RK1828 has too little free memory"))
            return make("E607", "Model se nevejde do volné paměti karty RK1828.");

        if (has("RK1828 needs more free system memory"))
            return make("E608", "Počítači dochází operační paměť. Zavřete jiné aplikace a načtěte model znovu.");

        // Any remaining RK1828 mention lands here, which is why all specific RK1828 phrases are
        // tested above.
        if (has("RK1828"))
            return make("E605", "Karta RK1828 neodpovídá. Odpojte ji a znovu připojte, HELIBOT ji pak převezme sám.");

        // A missing Vulkan loader is checked before the device checks below.
        if (has("Vulkan is not available") || has("vulkan-1"))
            return make("E201", $"Na počítači chybí Vulkan{card}. {driver}");

        if (has("No Vulkan device"))
            return make("E202", $"Grafická karta{card} neumí výpočty přes Vulkan. {driver}");

        if (has("requires Vulkan 1.2"))
            return make("E203", $"Grafická karta{card} má příliš starou verzi Vulkanu (je potřeba 1.2+). {driver}");

        if (has("does not support") || has("needs subgroup"))
            return make("E204", $"Grafická karta{card} nemá funkci, kterou HELIBOT potřebuje. {driver}");

        // ErrorDeviceLost: the device was lost during a computation; checked
        // before the generic driver failures below.
        if (has("ErrorDeviceLost"))
            return make("E206", $"Grafika{card} během výpočtu spadla a ovladač ji restartoval. Restartujte aplikaci; pokud se to opakuje, {char.ToLower(driver[0])}{driver[1..]}");

        if (has("vkCreate") || has("ErrorIncompatibleDriver") || has("ErrorInitializationFailed"))
            return make("E205", $"Ovladač grafiky{card} odmítl spuštění. {driver}");

        // Out of graphics memory, distinct from out of system RAM.
        if (has("Out of GPU memory"))
            return make("E301", "Model se nevešel do paměti grafiky. Zvolte menší model (INT4 nebo Micro) nebo zavřete jiné aplikace.");

        // Checked after the GPU-memory case so an out-of-GPU-memory text is not reported as
        // missing system memory.
        if (error is OutOfMemoryException || has("OutOfMemory"))
            return make("E302", "Došla operační paměť. Zvolte menší model nebo zavřete jiné aplikace.");

        if (has("shaderc"))
            return make("E401", "Chybí kompilátor shaderů (shaderc_shared.dll). Musí ležet vedle HeliBot.exe.");

        // Must follow the shaderc check, since a shaderc failure text may also contain "compile".
        if (has("glsl") || has("SPIR-V") || has("compile"))
            return make("E402", $"Nepodařilo se připravit výpočetní kernely pro grafiku{card}. {driver}");

        // Type checks come last so text-based causes take precedence over the generic access or
        // I/O category.
        if (error is UnauthorizedAccessException)
            return make("E501", "Aplikace nemá přístup ke složce s modelem nebo k datům v %APPDATA%\\HELIBOT.");

        if (error is IOException)
            return make("E502", "Chyba při čtení souborů modelu z disku.");

        return make("E900", "Neznámá chyba při načítání modelu.");
    }

    static string flatten(Exception error)
    {
        var lines = new List<string>();
        for (Exception? e = error; e is not null; e = e.InnerException)
            lines.Add($"{e.GetType().Name}: {e.Message}");
        var full = error.ToString();
        // A "Shaderc" mention anywhere in the full text, including stack frames, adds a
        // "(shaderc)" marker so E401 can match even when no message names it.
        return string.Join("\n", lines) + (full.Contains("Shaderc", StringComparison.Ordinal) ? "\n(shaderc)" : "");
    }
}
