/*
 * Converts text to Gemma token ids and back, using the BPE vocabulary, merge list and added tokens
 * that FromBytes reads from tokenizer.json. The constructor builds the tables that Encode and
 * Merge share: an id-to-string array, merge ranks keyed by packed id pairs, added tokens sorted
 * longest first, and the byte-fallback maps. Encode cuts the text at added tokens and passes each
 * run between them to Merge, which applies merges lowest rank first. Decode maps each id to bytes
 * through Bytes and decodes all of them together as UTF-8.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace PRIDENEX.Gemma;

/// Gemma's tokenizer: a BPE read straight out of the tokenizer.json the checkpoint ships. Added tokens are
/// matched longest first wherever a '<' starts one; the text between them is split into code points, with
/// byte tokens for those the vocabulary lacks, and the pieces are merged by rank.
public sealed class GemmaTokenizer {
	const char space = '▁';

	readonly Dictionary<string, int> vocabulary;
	readonly Dictionary<long, (int Rank, int Merged)> merges = new();
	readonly string[] tokens;
	readonly (string Text, int Id)[] specials;
	readonly int[] byte_tokens = new int[byte.MaxValue + 1];
	readonly Dictionary<int, byte> token_bytes = new();
	readonly HashSet<int> special_ids;

	public int VocabSize => tokens.Length;
	public IReadOnlyCollection<int> SpecialIds => special_ids;

	GemmaTokenizer(Dictionary<string, int> vocabulary, IEnumerable<(string A, string B)> merge_list, IEnumerable<(string Text, int Id)> added) {
		this.vocabulary = vocabulary;
		// Sized by the largest id, so an id with no vocabulary entry leaves a null slot, which the
		// added-token check below rejects.
		tokens = new string[vocabulary.Values.Max() + 1];
		foreach (var (token, id) in vocabulary)
			tokens[id] = token;
		var rank = 0;
		foreach (var (a, b) in merge_list) {
			// A merge whose parts or result are missing from the vocabulary is dropped but still
			// uses up a rank, so ranks keep their list positions; TryAdd keeps the lowest rank for
			// a repeated pair.
			if (vocabulary.TryGetValue(a, out var left) && vocabulary.TryGetValue(b, out var right) && vocabulary.TryGetValue(a + b, out var merged))
				merges.TryAdd(Pair(left, right), (rank, merged));
			rank++;
		}
		// Longest first, so an added token wins over a shorter one that is its prefix.
		specials = [.. added.OrderByDescending(s => s.Text.Length)];
		special_ids = [.. specials.Select(s => s.Id)];
		foreach (var (text, id) in specials)
			if (id >= tokens.Length || tokens[id] == null) throw new PRIDENEXException($"Tokenizer: special token '{text}' has id {id} outside the vocabulary");
		// -1 marks a byte with no fallback token; Merge then uses <unk> for it.
		Array.Fill(byte_tokens, -1);
		/// The byte fallback tokens, <0x00> to <0xFF>.
		for (var b = 0 ; b <= byte.MaxValue ; b++)
			if (vocabulary.TryGetValue($"<0x{b:X2}>", out var id)) {
				byte_tokens[b] = id;
				token_bytes[id] = (byte)b;
			}
	}

	/// <summary>
	/// The left id fills the upper 32 bits and the right id the lower ones; the uint cast stops a
	/// negative right id from sign-extending over the left. Pair(1, 2) is 4294967298.
	/// </summary>
	static long Pair(int left, int right) => (long)left << 32 | (uint)right;

	public static GemmaTokenizer FromFile(string path) => FromBytes(File.ReadAllBytes(path));

	public static GemmaTokenizer FromBytes(byte[] data) {
		using var document = JsonDocument.Parse(data);
		var model = document.RootElement.GetProperty("model");
		if (model.GetProperty("type").GetString() != "BPE") throw new PRIDENEXException("Tokenizer: tokenizer.json is not a BPE tokenizer");
		var vocabulary = new Dictionary<string, int>(model.GetProperty("vocab").EnumerateObject().Count());
		foreach (var token in model.GetProperty("vocab").EnumerateObject())
			vocabulary[token.Name] = token.Value.GetInt32();
		var merges = model.GetProperty("merges").EnumerateArray().Select(m => {
			// A merge is either a two-string array or one string holding both parts, which is
			// split at its first space.
			if (m.ValueKind == JsonValueKind.Array) return (m[0].GetString(), m[1].GetString());
			var line = m.GetString();
			var cut = line.IndexOf(' ');
			return (line[..cut], line[(cut + 1)..]);
		}).ToList();
		var added = document.RootElement.GetProperty("added_tokens").EnumerateArray().Select(a => (a.GetProperty("content").GetString(), a.GetProperty("id").GetInt32())).ToList();
		return new(vocabulary, merges, added);
	}

	public int TokenToId(string token) => vocabulary.TryGetValue(token, out var id) ? id : throw new PRIDENEXException($"Tokenizer: unknown token '{token}'");
	public string IdToToken(int id) => tokens[id];
	public bool IsSpecial(int id) => special_ids.Contains(id);

	/// Splits the text at added tokens and merges the ordinary text between them.
	public int[] Encode(string text) {
		var tokens = new List<int>();
		var plain = 0;
		// Only a '<' can begin an added token. On a match the pending plain run is flushed, and i
		// moves to plain - 1 so that the loop increment resumes right after the match.
		for (var i = 0 ; i < text.Length ; i++)
			if (text[i] == '<')
				foreach (var (spec, id) in specials)
					if (string.CompareOrdinal(text, i, spec, 0, spec.Length) == 0) {
						Merge(text.AsSpan(plain, i - plain), tokens);
						tokens.Add(id);
						plain = i + spec.Length;
						i = plain - 1;
						break;
					}
		Merge(text.AsSpan(plain), tokens);
		return [.. tokens];
	}

	/// Each run of ordinary text on its own, so a merge never reaches across one.
	void Merge(ReadOnlySpan<char> text, List<int> output) {
		if (text.IsEmpty) return;
		var ids = new List<int>();
		Span<byte> bytes = stackalloc byte[4];
		foreach (var raw in text.EnumerateRunes()) {
			// Spaces are looked up as the ▁ marker.
			var rune = raw.Value == ' ' ? new Rune(space) : raw;
			if (vocabulary.TryGetValue(rune.ToString(), out var direct))
				ids.Add(direct);
			else
				for (int i = rune.EncodeToUtf8(bytes), j = 0 ; j < i ; j++) ids.Add(byte_tokens[bytes[j]] is var byte_token && byte_token >= 0 ? byte_token : vocabulary["<unk>"]);
		}
		var count = ids.Count;
		var tokens = ids.ToArray();
		/// A doubly linked list over the ids, with holes where a merge has folded pieces together.
		var next = new int[count];
		var before = new int[count];
		var alive = new bool[count];
		for (var i = 0 ; i < count ; i++) {
			next[i] = i + 1 < count ? i + 1 : -1;
			before[i] = i - 1;
			alive[i] = true;
		}
		// Ordered by (Rank, Left), so the lowest rank merges first, and among equal ranks the
		// leftmost pair does.
		var queue = new PriorityQueue<(int Left, int Value, int Right, int Merged), (int Rank, int Left)>();
		void Push(int left) {
			if (left < 0 || next[left] < 0) return;
			if (merges.TryGetValue(Pair(tokens[left], tokens[next[left]]), out var merge))
				queue.Enqueue((left, tokens[left], tokens[next[left]], merge.Merged), (merge.Rank, left));
		}
		for (var i = 0 ; i < count - 1 ; i++) Push(i);
		while (queue.TryDequeue(out var pop, out _)) {
			var (left, value, right, merged) = pop;
			var follower = next[left];
			// Entries go stale once a neighbouring merge changes or removes a piece; each one
			// carries both ids it expects, so a stale entry is skipped here and below.
			if (!alive[left] || follower < 0) continue;
			if (tokens[left] != value || tokens[follower] != right) continue;
			tokens[left] = merged;
			alive[follower] = false;
			next[left] = next[follower];
			if (next[follower] >= 0) before[next[follower]] = left;
			// The merged piece forms new pairs with its neighbours on both sides, and these become
			// candidates.
			Push(before[left]);
			Push(left);
		}
		// Index 0 never dies, because a merge only removes the follower, so the walk can always
		// begin there.
		for (var cursor = 0 ; cursor >= 0 ; cursor = next[cursor])
			output.Add(tokens[cursor]);
	}

	public byte[] Bytes(int id) {
		// Byte fallback ids give their raw byte, so a character split over several byte tokens is
		// rejoined when Decode decodes all the bytes at once.
		if (token_bytes.TryGetValue(id, out var b)) return [b];
		return Encoding.UTF8.GetBytes(tokens[id].Replace(space, ' '));
	}

	public string Decode(IEnumerable<int> ids, bool skip_special = true) {
		var bytes = new List<byte>();
		foreach (var id in ids)
			if (!skip_special || !special_ids.Contains(id))
				bytes.AddRange(Bytes(id));
		return Encoding.UTF8.GetString(bytes.ToArray());
	}

}
