/*
 * Backs the license screen, showing the stored license and letting the user re-check it with the
 * server, switch to another code or release it from this machine. Load copies the stored license
 * into display strings, and each server call reloads it after the stored license changes. The busy
 * flag is set before the first await and cleared in finally, so the three async operations never
 * overlap. Editing and Confirming control two panels, and StartEdit and AskDeactivate each close
 * the other one. Lost fires whenever the stored license is forgotten.
 */
using System.Globalization;

namespace BrateNex;

/// <summary>Obrazovka Licence — stav licence, její ověření a změna nebo uvolnění.</summary>
public sealed class LicenseView : Observable
{
    /// <summary>
    /// The fixed culture keeps day and month order and separators the same whatever the system
    /// locale.
    /// </summary>
    private static readonly CultureInfo czech = CultureInfo.GetCultureInfo("cs-CZ");
    private readonly HeliBotApi api;

    /// <summary>
    /// These start at their defaults but are overwritten by the constructor's Load call.
    /// </summary>
    private bool active, alert, busy, editing, confirming;
    private string customer = "", code = "", validity = "", seats = "", machine = "", verified = "";
    private string summary = "Neaktivováno", message = "", newCode = "";

    public LicenseView(HeliBotApi api)
    {
        this.api = api;
        // Loading here means the view shows the current license as soon as it is created.
        Load();
    }

    // ----- Stav a údaje o licenci

    public bool IsActive { get => active; private set { Set(ref active, value); Raise(nameof(StatusText)); Raise(nameof(HeroTitle)); } }
    public string Customer { get => customer; private set { Set(ref customer, value); Raise(nameof(HeroTitle)); } }
    public string Code { get => code; private set => Set(ref code, value); }
    public string Validity { get => validity; private set => Set(ref validity, value); }
    public string Seats { get => seats; private set => Set(ref seats, value); }
    public string Machine { get => machine; private set => Set(ref machine, value); }
    public string Verified { get => verified; private set => Set(ref verified, value); }
    public string Summary { get => summary; private set => Set(ref summary, value); }
    public string StatusText => active ? "Aktivní" : "Neaktivní";
    public string HeroTitle => active ? customer : "Neaktivováno";

    // ----- Hlášky

    public string Message { get => message; private set { Set(ref message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => message.Length > 0;
    public bool Alert { get => alert; private set => Set(ref alert, value); }
    public bool Busy { get => busy; private set { Set(ref busy, value); Raise(nameof(Idle)); } }
    public bool Idle => !busy;

    // ----- Panely pod kartou licence

    public bool Editing { get => editing; private set => Set(ref editing, value); }
    public bool Confirming { get => confirming; private set => Set(ref confirming, value); }
    /// <summary>
    /// A null from the binding is stored as an empty string, so Normalize is never handed null from
    /// this property.
    /// </summary>
    public string NewCode { get => newCode; set => Set(ref newCode, value ?? ""); }

    /// <summary>Licence v tomto počítači přestala platit — je čas přejít na jiný kód.</summary>
    public event Action? Lost;

    /// <summary>Přepíše karty podle toho, co je právě uloženo, a ihned dopíše aktuální shrnutí.</summary>
    public void Load()
    {
        // Current is read once so that every field below describes the same license.
        LicenseInfo? info = Licensing.Current;
        IsActive = info is not null;
        Customer = info?.Customer ?? "—";
        Code = info is null ? "—" : ActivationCode.Mask(info.Code);
        // A null Expires means the license has no end date and is shown as unlimited.
        Validity = info is null ? "—"
            : info.Expires is { } end ? "do " + end.ToLocalTime().ToString("d. M. yyyy", czech)
            : "bez omezení";
        // Czech plural forms: 1 takes the singular, 2 to 4 the first plural (3 gives "3
        // počítače"), and anything else, including 0, the genitive plural.
        Seats = info is null ? "—" : info.Seats == 1 ? "1 počítač" : info.Seats < 5 ? $"{info.Seats} počítače" : $"{info.Seats} počítačů";
        // The range slice needs MachineId to have at least eight characters, or it throws
        // ArgumentOutOfRangeException.
        Machine = Environment.MachineName + " · " + Licensing.MachineId[..8];
        // A default Issued value is treated as never verified and shown as a dash.
        Verified = info is not null && info.Issued != default ? info.Issued.ToLocalTime().ToString("d. M. yyyy H:mm", czech) : "—";
        Summary = info?.Summary ?? "Neaktivováno";
    }

    // ----- Ověření

    /// <summary>Pošle licenci serveru k ověření a podle odpovědi ji obnoví nebo zapomene.</summary>
    public async Task VerifyAsync()
    {
        LicenseInfo? info = Licensing.Current;
        // Returns quietly with no license or while another operation is running.
        if (info is null || busy) return;

        Busy = true;
        say("Ověřuji licenci na serveru HELIBOT…", alert: false);
        try
        {
            ActivationReply reply = await api.ActivateAsync(info.Code, Licensing.MachineId, Environment.MachineName);
            switch (reply.Status)
            {
                // If the token is missing or Accept returns null, this case does not match and
                // control falls through to default.
                case ActivationStatus.Granted when reply.Token is { } token && Licensing.Accept(token) is not null:
                    Load();
                    say("Licence je platná a právě ověřená.", alert: false);
                    break;
                case ActivationStatus.Revoked or ActivationStatus.Expired:
                    // The local license is dropped only on an explicit revoked or expired reply.
                    Licensing.Forget();
                    Load();
                    say(reply.Status == ActivationStatus.Revoked ? "Licence byla zrušena." : "Platnost licence vypršela.", alert: true);
                    Lost?.Invoke();
                    break;
                case ActivationStatus.Offline:
                    // When the server is unreachable, the stored license is left untouched.
                    say("Server HELIBOT teď není dostupný. Licence platí dál, ověří se příště.", alert: false);
                    break;
                default:
                    say("Server licenci nepotvrdil. Zkuste to prosím později nebo se obraťte na MELSADEX.", alert: true);
                    break;
            }
        }
        finally { Busy = false; }
    }

    // ----- Změna licence

    /// <summary>Otevře políčko pro nový kód a navazující tlačítka.</summary>
    public void StartEdit()
    {
        Confirming = false;
        NewCode = "";
        Editing = true;
        Message = "";
    }

    public void CancelEdit() => Editing = false;

    /// <summary>Aktivuje nový kód; starý se na serveru uvolní jen tehdy, když nový projde.</summary>
    public async Task ChangeAsync()
    {
        if (busy) return;
        // Normalize returns null for input it cannot read as a code, and the check stops before
        // any server call.
        string? canonical = ActivationCode.Normalize(NewCode);
        if (canonical is null) { say("Tento kód není platný. Má tvar HELI-XXXX-XXXX-XXXX.", alert: true); return; }

        Busy = true;
        say("Aktivuji nový kód…", alert: false);
        try
        {
            // The code is read before activation, so it still refers to the license that is about
            // to be replaced.
            string? previous = Licensing.Current?.Code;
            ActivationReply reply = await api.ActivateAsync(canonical, Licensing.MachineId, Environment.MachineName);
            if (reply.Status == ActivationStatus.Granted && reply.Token is { } token && Licensing.Accept(token) is not null)
            {
                // The old code is released only after the new one is accepted, and only if it
                // differs. Its result is ignored, so a failed release does not undo the change.
                if (previous is not null && previous != canonical)
                    await api.DeactivateAsync(previous, Licensing.MachineId);
                Load();
                Editing = false;
                say("Licence je změněná, platí pro " + Customer + ".", alert: false);
            }
            else
                say(reply.Status switch
                {
                    ActivationStatus.Unknown => "Tento kód neznáme. Zkontrolujte ho prosím.",
                    ActivationStatus.Revoked => "Tato licence byla zrušena.",
                    ActivationStatus.Expired => "Platnost této licence vypršela.",
                    ActivationStatus.Seats => "Kód je už aktivovaný na všech počítačích, pro které licence platí.",
                    ActivationStatus.Offline => "Server HELIBOT teď není dostupný. Zkuste to prosím znovu.",
                    _ => "Aktivace se nezdařila. Zkuste to prosím znovu.",
                }, alert: true);
        }
        finally { Busy = false; }
    }

    // ----- Uvolnění licence z tohoto počítače

    /// <summary>Zeptá se, než se licence uvolní.</summary>
    public void AskDeactivate()
    {
        Editing = false;
        Confirming = true;
        Message = "";
    }

    public void Keep() => Confirming = false;

    /// <summary>Uvolní licenci na serveru a smaže ji z počítače — nejdřív server, pak soubor.</summary>
    public async Task DeactivateAsync()
    {
        LicenseInfo? info = Licensing.Current;
        if (info is null || busy) return;

        Busy = true;
        say("Uvolňuji licenci…", alert: false);
        try
        {
            // A null result means the server was not reached. The local license is then kept, so
            // it is never deleted while the server still counts this machine.
            if (await api.DeactivateAsync(info.Code, Licensing.MachineId) is null)
            {
                say("Deaktivace potřebuje připojení k serveru HELIBOT, který teď není dostupný.", alert: true);
                return;
            }
            Confirming = false;
            Licensing.Forget();
            Load();
            say("Licence je z tohoto počítače uvolněná.", alert: false);
            Lost?.Invoke();
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Alert is set before Message, so anything reacting to the message already sees the matching
    /// severity.
    /// </summary>
    private void say(string text, bool alert)
    {
        Alert = alert;
        Message = text;
    }
}
