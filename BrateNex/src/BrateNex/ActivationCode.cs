using System.Security.Cryptography;

namespace BrateNex;

/// Vytváří a maskuje aktivační kódy: `HELI` a dvanáctiznakové tělo z abecedy bez I, L, O a U.
/// Prvních jedenáct znaků je náhodných, dvanáctý je kontrolní.
public static class ActivationCode {
	private const string prefix = "HELI";
	private const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
	private const int length = 12;

	public static string Create() {
		Span<char> body = stackalloc char[length];
		for (var i = 0; i < length - 1; i++)
			body[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
		body[^1] = check(body[..^1]);
		return format(body);
	}

	/// Kód, jak ho uživatel napsal, v jednotném tvaru `HELI-XXXX-XXXX-XXXX`, nebo null, když to kód být nemůže.
	public static string? Normalize(string text) {
		// Spaces, dashes and case are how people copy a code, so they carry no meaning; the prefix may be left out.
		var body = new string(text.Where(c => c != ' ' && c != '-').ToArray()).ToUpperInvariant();
		if (body.StartsWith(prefix)) body = body[prefix.Length..];
		if (body.Length != length || body.Any(c => !alphabet.Contains(c)) || check(body.AsSpan(0, length - 1)) != body[^1])
			return null;
		return format(body);
	}

	/// Skryje kód až na poslední čtyři znaky.
	public static string Mask(string code) => code.Length != prefix.Length + 3 + length ? code : prefix + "-••••-••••-" + code[^4..];

	/// Kontrolní znak podle Luhna v základu abecedy: každý druhý znak zprava má dvojnásobnou váhu.
	private static char check(ReadOnlySpan<char> body) {
		var weight = 2;
		var sum = 0;
		var at = alphabet.Length;
		for (var i = body.Length - 1; i >= 0; i--) {
			// In base 32, a doubled value 31 gives 62, whose digits 1 and 30 add 31 to the sum.
			var product = weight * alphabet.IndexOf(body[i]);
			weight = weight == 2 ? 1 : 2;
			sum += product / at + product % at;
		}
		// The outer modulo turns a sum that is already a multiple of 32 into check character 0,
		// not 32.
		return alphabet[(at - sum % at) % at];
	}

	private static string format(ReadOnlySpan<char> body) => $"{prefix}-{body[..4]}-{body[4..8]}-{body[8..]}";
}
