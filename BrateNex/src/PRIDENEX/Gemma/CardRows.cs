using System.Runtime.InteropServices;
using PRIDENEX.Evdabex;

namespace PRIDENEX.Gemma;

/// A prefix tree over the beams of a sampled reply, backed by the card's cache. Each beam walks its own
/// Node. A node the card does not hold yet is fed either as one row after the last node reached, or by
/// rewinding the card to the longest prefix it shares with the node's path and feeding the rest as one
/// matrix. While beams differ, reach walks ahead on its own draws for a limited number of rows. A draw is
/// kept on its node under the seed and the ban that drew it.
internal sealed class CardRows : GemmaRows {
	/// Seed step between beams.
	private const int stride = 7919;

	private readonly RKModel card;
	private readonly GemmaEngine head;
	private readonly Func<int, bool> special;
	private readonly CancellationToken cancel;
	/// The tokens before the tree's root, in order.
	private readonly List<int> trunk;
	/// The tokens actually fed to the card.
	private readonly List<int> held;
	/// How many rows reach may walk ahead after a Select while beams differ.
	private readonly int review;
	/// Below this entropy a beam on the same node as an earlier beam takes that beam's draw.
	private readonly float calm;

	private Node root, spot;
	private Node[] at;
	private int since;

	public CardRows(RKModel card, GemmaEngine head, List<int> tokens, int review, float calm, Func<int, bool> special, CancellationToken cancel) {
		this.card = card;
		this.head = head;
		this.review = review;
		this.calm = calm;
		this.special = special;
		this.cancel = cancel;
		// The last token stays out of the trunk, so the root's first child is that token and its
		// scores come from feeding it.
		trunk = tokens.GetRange(0, tokens.Count - 1);
		// Only the part of the card's cache that agrees in length with the tokens is counted as
		// held; Settle and reach trim any mismatch by common prefix.
		held = tokens.GetRange(0, Math.Min(card.Position, tokens.Count));
		root = new(null, 0, trunk.Count);
		// With no node matching the card's position, the first node is fed by rewinding to a
		// shared prefix rather than as a single row.
		spot = card.Position == root.Depth ? root : null;
		at = [root];
	}

	public override int Position => at[0].Depth;
	public override int Beams => at.Length;
	/// <summary>
	/// Number of rows since the beams last agreed; zero with a single beam.
	/// </summary>
	public override int Divergence => at.Length <= 1 ? 0 : Position - shared().Depth;

	public override void Select(IReadOnlyList<int> sources) {
		// Beams may be duplicated or dropped; two beams pointing at the same node then share it.
		at = [.. sources.Select(source => at[source])];
		since = 0;
		trim();
	}

	public override Sample[] Step(ReadOnlySpan<int> tokens, SampleSettings settings) {
		for (var i = 0 ; i < at.Length ; i++)
			at[i] = follow(at[i], tokens[i]);
		var distinct = at.Distinct().ToList();
		// The look-ahead budget shrinks with each Step since the last Select, and there is none
		// while all beams agree.
		var budget = distinct.Count > 1 ? review - since - 1 : 0;
		/// Nodes that follow the last node reached go first, so they can be fed as a single row.
		foreach (var node in distinct.Where(node => node.State.Length == 0).OrderBy(node => node.Parent != spot ? 1 : 0).ToList())
			reach(node, settings, budget);
		since++;
		var drawn = new Sample[at.Length];
		for (var i = 0 ; i < at.Length ; i++) {
			// j is the first beam on the same node; a later beam reuses its draw only when that
			// draw was low in entropy.
			var j = Array.IndexOf(at, at[i]);
			drawn[i] = j < i && drawn[j].Entropy < calm ? drawn[j] : draw(at[i], settings, i);
		}
		return drawn;
	}

	public override void Share(int position) => trim();

	public override void Rewind(int position) {
		while (at[0].Depth > position) {
			var parent = at[0].Parent;
			if (parent == null)
				break;
			at[0] = parent;
		}
	}

	/// <summary>
	/// Drops whatever the card holds past the prefix it shares with tokens.
	/// </summary>
	public override void Settle(List<int> tokens) => back(CollectionsMarshal.AsSpan(held).CommonPrefixLength(CollectionsMarshal.AsSpan(tokens)), tokens.Count);

	private static Node follow(Node node, int token) => node.Next.TryGetValue(token, out var child) ? child : node.Next[token] = new(node, token, node.Depth + 1);

	/// The deepest node every beam descends from.
	private Node shared() {
		var node = at[0];
		foreach (var other in at) {
			var peer = other;
			// Brings peer up to node's depth, then both climb together until they meet.
			for (; peer.Depth > node.Depth; peer = peer.Parent!)
				;
			for (; node != peer; node = node.Parent!, peer = peer.Parent!)
				;
		}
		return node;
	}

	/// Moves the prefix every beam shares into the trunk and makes its last node the root.
	private void trim() {
		var node = shared();
		if (node == root)
			return;
		var moved = new List<int>();
		for (; node != root; node = node.Parent!)
			moved.Add(node.Token);
		moved.Reverse();
		trunk.AddRange(moved);
		// shared() is recomputed because node was walked up to the root while collecting tokens.
		node = shared();
		// Cutting the parent link keeps later walks from climbing above the new root.
		node.Parent = null;
		root = node;
	}

	/// The trunk followed by the tokens from the root down to node.
	private List<int> path(Node node) {
		var tokens = new List<int>();
		for (; node != root; node = node.Parent!)
			tokens.Add(node.Token);
		tokens.Reverse();
		return [.. trunk, .. tokens];
	}

	/// Draws from the node's scores with the seed stepped for the beam; a kept draw is reused while the seed
	/// and the ban match.
	private Sample draw(Node node, SampleSettings settings, int beam) {
		// Each beam gets its own seed, e.g. beam 2 adds 15838, so identical nodes on different
		// beams draw independently.
		var draw = settings with { Seed = settings.Seed + beam * stride };
		if (node.Guessed && node.Seed == draw.Seed && node.Ban == draw.Ban)
			return node.Guess;
		node.Guess = head.Choose(node.State, draw);
		node.Seed = draw.Seed;
		node.Ban = draw.Ban;
		node.Guessed = true;
		return node.Guess;
	}

	/// Feeds the tokens to the card and records them as held.
	private float[] feed(ReadOnlySpan<int> tokens) {
		var scores = card.Step(tokens, null);
		if (scores == null) throw new PRIDENEXException("Akcelerátor přerušil výpočet.");
		held.AddRange(tokens);
		// Copied because the card's score buffer may be reused by its next step.
		return (float[])scores.Clone();
	}

	/// Rewinds the card to a prefix of its own history and truncates the held tokens to match.
	private void back(int position, int end) {
		if (position >= card.Position)
			return;
		card.Rewind(position, end);
		// Uses card.Position after the rewind, so held matches whatever position the card actually
		// reached.
		held.RemoveRange(card.Position, held.Count - card.Position);
	}

	/// Feeds node, then walks ahead on the beam's own draws for at most `budget` rows, stopping at a special
	/// token, at a node already fed, on cancellation or near the end of the context.
	private void reach(Node node, SampleSettings settings, int budget) {
		if (spot != null && node.Parent == spot)
			node.State = feed([node.Token]);
		else {
			var tokens = path(node);
			// At least one token is always refed, so feeding returns scores for the node itself.
			back(Math.Min(CollectionsMarshal.AsSpan(held).CommonPrefixLength(CollectionsMarshal.AsSpan(tokens)), tokens.Count - 1), tokens.Count);
			node.State = feed(CollectionsMarshal.AsSpan(tokens).Slice(card.Position));
		}
		var beam = Array.IndexOf(at, node);
		// Stops two rows short of the context so a later step still has room.
		while (budget > 0 && beam >= 0 && !cancel.IsCancellationRequested && card.Position + 2 < card.Context) {
			var sample = draw(node, settings, beam);
			if (special(sample.Token))
				break;
			var child = follow(node, sample.Token);
			if (child.State.Length != 0)
				break;
			child.State = feed([sample.Token]);
			node = child;
			// Each row ahead uses the next seed so consecutive draws differ.
			settings = settings with { Seed = settings.Seed + 1 };
			budget--;
		}
		// The last node fed becomes the anchor for feeding a single following row.
		spot = node;
	}

	/// One token of the tree, with the scores the card returned for it and the draw kept from them.
	private sealed class Node(Node parent, int token, int depth) {
		public readonly int Token = token;
		public readonly int Depth = depth;
		public readonly Dictionary<int, Node> Next = new();
		public Node Parent = parent;
		/// [] until the node has been fed.
		public float[] State = [];
		public Sample Guess;
		public int Seed, Ban;
		public bool Guessed;
	}
}
