/*
 * Turns text into token ids and back for a byte-level BPE vocabulary read from a tokenizer.json.
 * FromFile reads the vocabulary, merge list, added tokens and split pattern, and the constructor
 * builds the tables every later call shares. Encode cuts out special tokens whole and hands the
 * text between them to Split. Split runs the regex and passes each piece to Merge, which turns the
 * piece into UTF-8 bytes and joins adjacent pairs, lowest merge rank first. Bytes and Decode walk
 * back through the same byte map.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PRIDENEX.Inkling;
/// <summary> Byte-level BPE tokenizer (tokenizer.json) compatible with the Hugging Face fast tokenizers used by Inkling. </summary>
public sealed class InklingTokenizer
{
	private readonly Dictionary<string, int> vocabulary;
	private readonly string[] tokens;
	/// <summary>
	/// Held longest first, so when one special is a prefix of another, Encode takes the longer one.
	/// </summary>
	private readonly (string Content, int Id)[] specials;
	private readonly HashSet<int> special_ids;
	private readonly Regex splitter;
	public int VocabSize => tokens.Length;
	public IReadOnlyCollection<int> SpecialIds => special_ids;
	/// <summary>
	/// Keyed by Pair of the left and right ids; the value is the rule's place in the merge list
	/// (lower merges first) and the id of the joined token.
	/// </summary>
	private readonly Dictionary<long, (int Rank, int Merged)> merges = new();
	private readonly char[] byte_chars = new char[256];
	private readonly Dictionary<char, byte> char_bytes = new();
	/// <summary>
	/// The single-character token of each byte, where Merge starts before any merge.
	/// </summary>
	private readonly int[] byte_tokens = new int[256];
	private InklingTokenizer(Dictionary<string, int> vocabulary, IEnumerable<(string Left, string Right)> merge_list, IEnumerable<(string Content, int Id)> added, string pattern)
	{
		this.vocabulary = vocabulary;
		specials = [.. added.OrderByDescending(s => s.Content.Length)];
		special_ids = [.. specials.Select(s => s.Id)];
		splitter = new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
		// Sized to the highest id in either source; ids that appear in neither stay null.
		tokens = new string[Math.Max(vocabulary.Values.Max(), specials.Max(s => s.Id)) + 1];
		foreach ((string token, int id) in vocabulary) tokens[id] = token;
		foreach ((string content, int id) in specials)
		{
			tokens[id] = content;
			// Specials also go into the vocabulary so TokenToId finds them by name.
			vocabulary[content] = id;
		}
		int rank = 0;
		foreach ((string left, string right) in merge_list)
		{
			// A rule is dropped unless both parts and their join are in the vocabulary, but rank
			// still counts it, so ranks follow file order; TryAdd keeps the earlier rule for a
			// repeated pair.
			if (vocabulary.TryGetValue(left, out int l) && vocabulary.TryGetValue(right, out int r) && vocabulary.TryGetValue(left + right, out int merged))
			{
				merges.TryAdd(Pair(l, r), (rank, merged));
			}
			++rank;
		}
		int extras = 0;
		for (int value = 0; value < 256; value++)
		{
			// The 188 printable bytes keep their own code; the other 68 take 256, 257 and on in
			// byte order, so 0x00 becomes 256 and 0x20 becomes 288.
			bool printable = value is >= 0x21 and <= 0x7E || value is >= 0xA1 and <= 0xAC || value is >= 0xAE and <= 0xFF;
			byte_chars[value] = printable ? (char)value : (char)(256 + extras++);
			char_bytes[byte_chars[value]] = (byte)value;
			if (!vocabulary.TryGetValue(byte_chars[value].ToString(), out byte_tokens[value])) throw new PRIDENEXException($"Tokenizer: byte 0x{value:X2} has no token");
		}
	}
	/// <summary>
	/// Left id in the high 32 bits, right in the low; Pair(1, 2) is 4294967298.
	/// </summary>
	private static long Pair(int left, int right) => ((long)left << 32) | (uint)right;
	/// <summary> Loads a byte level BPE tokenizer.json, its split pattern included. </summary>
	public static InklingTokenizer FromFile(string path)
	{
		using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
		JsonElement model = document.RootElement.GetProperty("model");
		if (model.GetProperty("type").GetString() != "BPE") throw new PRIDENEXException($"Tokenizer: {path} is not a BPE tokenizer");
		// Only the first Split stage is used, and a ByteLevel stage must also be present.
		JsonElement pretokenizers = document.RootElement.GetProperty("pre_tokenizer").GetProperty("pretokenizers"), stage = pretokenizers.EnumerateArray().FirstOrDefault(stage => stage.GetProperty("type").GetString() == "Split");
		if (stage.ValueKind != JsonValueKind.Object || !pretokenizers.EnumerateArray().Any(stage => stage.GetProperty("type").GetString() == "ByteLevel")) throw new PRIDENEXException($"Tokenizer: {path} is not a byte level tokenizer with a split pattern");
		Dictionary<string, int> vocabulary = new(model.GetProperty("vocab").EnumerateObject().Count(), StringComparer.Ordinal);
		foreach (JsonProperty entry in model.GetProperty("vocab").EnumerateObject()) vocabulary[entry.Name] = entry.Value.GetInt32();
		List<(string Left, string Right)> merge_list = [.. model.GetProperty("merges").EnumerateArray().Select(m =>
		{
			// A merge is either a two-string array or one string split at its first space.
			if (m.ValueKind == JsonValueKind.Array) return (m[0].GetString()!, m[1].GetString()!);
			string merge = m.GetString()!;
			int space = merge.IndexOf(' ');
			return (merge[..space], merge[(space + 1)..]);
		})];
		List<(string Content, int Id)> added = [.. document.RootElement.GetProperty("added_tokens").EnumerateArray().Select(a => (a.GetProperty("content").GetString()!, a.GetProperty("id").GetInt32()))];
		return new InklingTokenizer(vocabulary, merge_list, added, stage.GetProperty("pattern").GetProperty("Regex").GetString()!);
	}
	/// <summary> The id of an exact token. </summary>
	public int TokenToId(string token) => vocabulary.TryGetValue(token, out int id) ? id : throw new PRIDENEXException($"Tokenizer: unknown token '{token}'");
	/// <summary> The text of a token, untouched; its own name for specials, its byte spelling for merges. </summary>
	public string IdToToken(int id) => tokens[id];
	public bool IsSpecial(int id) => special_ids.Contains(id);
	/// <summary> Encodes text into token ids; specials are taken whole, everything else is split and merged. </summary>
	public int[] Encode(string text)
	{
		List<int> output = [];
		int from = 0;
		for (int at = 0; at < text.Length; at++)
		{
			// Specials are tried only where '<' stands. For "hi<s>x" with special "<s>", at 2
			// matches: "hi" is split, the special's id is added, from becomes 5 and at is set to 4
			// so the loop resumes at 5.
			if (text[at] is '<')
			{
				foreach ((string content, int id) in specials)
				{
					if (string.CompareOrdinal(text, at, content, 0, content.Length) == 0)
					{
						Split(text, from, at - from, output);
						output.Add(id);
						from = at + content.Length;
						at = from - 1;
						break;
					}
				}
			}
		}
		// Whatever follows the last special.
		Split(text, from, text.Length - from, output);
		return [.. output];
	}
	private void Split(string text, int start, int length, List<int> output)
	{
		if (length is 0) return;
		int cursor = start;
		for (Match pre = splitter.Match(text, start, length); pre.Success; pre = pre.NextMatch()) if (pre.Length > 0)
		{
			// Text the regex skips between matches is merged as its own piece rather than lost.
			if (pre.Index > cursor) Merge(text.AsSpan(cursor, pre.Index - cursor), output);
			Merge(pre.ValueSpan, output);
			cursor = pre.Index + pre.Length;
		}
		if (cursor < start + length) Merge(text.AsSpan(cursor, start + length - cursor), output);
	}
	private void Merge(ReadOnlySpan<char> text, List<int> output)
	{
		byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text)];
		Encoding.UTF8.GetBytes(text, bytes);
		int count = bytes.Length;
		char[] key = new char[count];
		// Spells the piece the way the vocabulary does.
		for (int i = 0; i < count; i++) key[i] = byte_chars[bytes[i]];
		if (vocabulary.TryGetValue(new string(key), out int whole)) // pretokens that are already a token take no merge work at all
		{
			output.Add(whole);
			return;
		}
		// A linked list over byte positions; merged nodes drop out of it.
		int[] ids = new int[count], next = new int[count], prev = new int[count];
		bool[] alive = new bool[count];
		for (int i = 0; i < count; i++)
		{
			ids[i] = byte_tokens[bytes[i]];
			next[i] = i + 1 < count ? i + 1 : -1;
			prev[i] = i - 1;
			alive[i] = true;
		}
		// Ordered by rank, then by position, so ties go to the leftmost pair.
		PriorityQueue<(int Left, int A, int B, int Merged), (int Rank, int Position)> queue = new();
		void Push(int left)
		{
			if (left < 0 || next[left] < 0) return;
			// The ids are stored with the entry so a later change to either side can be detected.
			if (merges.TryGetValue(Pair(ids[left], ids[next[left]]), out var merge)) queue.Enqueue((left, ids[left], ids[next[left]], merge.Merged), (merge.Rank, left));
		}
		for (int i = 0; i < count - 1; i++) Push(i);
		while (queue.TryDequeue(out var merge, out _))
		{
			var (left, a, b, merged) = merge;
			int right = next[left];
			if (!alive[left] || right < 0 || ids[left] != a || ids[right] != b) continue; // stale entries are skipped the moment they are dequeued
			// The left node takes the joined id, the right node is unlinked, and the pairs it now
			// forms with both neighbours are queued.
			ids[left] = merged;
			alive[right] = false;
			next[left] = next[right];
			if (next[right] >= 0) prev[next[right]] = left;
			Push(prev[left]);
			Push(left);
		}
		// Position 0 is never removed, since a merge only drops its right node.
		for (int i = 0; i >= 0; i = next[i]) output.Add(ids[i]);
	}
	/// <summary> Every byte a token stands for, taken from its byte level spelling. </summary>
	public byte[] Bytes(int id)
	{
		string text = tokens[id];
		if (special_ids.Contains(id)) return Encoding.UTF8.GetBytes(text); // specials stand for their own spelling, not a byte level one
		byte[] result = new byte[text.Length];
		// Each character maps back to its byte through char_bytes.
		for (int i = 0; i < result.Length; i++) result[i] = char_bytes[text[i]];
		return result;
	}
	/// <summary> Gives text back from its ids, specials as their spellings when asked for. </summary>
	public string Decode(IEnumerable<int> ids, bool skip_special = true)
	{
		List<byte> bytes = [];
		// All bytes are gathered before decoding, so a character whose UTF-8 bytes span two tokens
		// comes back whole.
		foreach (int id in ids) if (!skip_special || !special_ids.Contains(id)) bytes.AddRange(Bytes(id));
		return Encoding.UTF8.GetString([.. bytes]);
	}
}
