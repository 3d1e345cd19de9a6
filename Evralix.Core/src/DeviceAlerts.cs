using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralix.Core{
	// One alert as the device's AI agent files it (audience: "self" for the device's
	// own user, "child" for a supervised child). It flags, names, explains and guides,
	// entirely read-only: there is no command back from the device. The shape is held
	// in step with the mobile agent's alert minihook so the two whiteboards never drift.
	public sealed record DeviceAlert
	{
		// Client-side key (also accepted from the relay); defaults to Ref when absent.
		public string Id { get; init; } = "";
		
		public long CreatedAt { get; init; }
		
		// The fold timestamp the relay re-stamps whenever reasoning rewrites an open alert.
		public long UpdatedAt { get; init; }
		
		// 1 notice, 2 warning, 3 critical: drives the colour/weight on the client's slate.
		public int Severity { get; init; } = 2;
		
		public string[] Categories { get; init; } = [];
		
		public string Title { get; init; } = "";
		
		public string Summary { get; init; } = "";
		
		public string Why { get; init; } = "";
		
		public string[] Guidance { get; init; } = [];
		
		// Sensitive alerts come privacy-safe: metadata on this face, their excerpts withheld.
		public bool Sensitive { get; init; }
		
		public string Audience { get; init; } = "self"; // "self" or "child"
		
		public string Ref { get; init; } = "";
		
		// The device face is strictly read-only: clients must not render acknowledgement.
		public bool ReadOnly { get; init; }
		
		public bool Reviewed { get; init; }
		
		// The mobile agent's minihook shape: a one-line headline, one or two plain-prose
		// sentences of what happened, and the suggestions you can act on.
		public string Headline { get; init; } = "";
		
		public string WhatHappened { get; init; } = "";
		
		public string[] WhatYouCanDo { get; init; } = [];
		
		public string App { get; init; } = "";
		
		public string Site { get; init; } = "";
		
		// The observation window that produced the alert (unix millis), so the client can
		// fetch the right lines from a window lease; both are 0 when not reported.
		public long WindowStartedAt { get; init; }
		
		public long WindowEndedAt { get; init; }
		
		// The curated lines the agent highlighted, the same shape as a lease's messages.
		public DeviceAlertLine[] FlaggedLines { get; init; } = [];
		
		// Ids the agent cited for this alert, already resolved in order: into the inline
		// window when FlaggedLines is empty, otherwise into FlaggedLines. Each id resolves
		// once so a message repeated on screen keeps one identity for a click.
		public string[] LineIds { get; init; } = [];
		
		// Folded onto an open alert rather than opening a new one.
		public bool Updated { get; init; }
		
		// Findings (known trackers) the alert cites.
		public HelpResource[] Resources { get; init; } = [];
	}
	
	// What the agent returns: open alerts (bounded), how many it has not yet reviewed,
	// and the refs a client should retract (acknowledged in the child app since last load).
	public sealed record DeviceAlertsResponse
	{
		/// <summary>
		/// These arrays have no initializer, so they stay null when the payload omits them.
		/// </summary>
		public DeviceAlert[] Alerts { get; init; }
		
		public int Pending { get; init; }
		
		public string[] Retract { get; init; }
		
		// Every alert the device has ever filed, acknowledged or not: the ref ledger
		// the desktop seeds and reconciles its review-state memory from. See
		// DeviceChildState.
		public DeviceChildState[] States { get; init; }
	}
	
	/// <summary>
	/// AckToken changes when the review flag flips; for example, Ref "r7" gives "r7:0" while
	/// pending and "r7:1" once reviewed.
	/// </summary>
	public sealed record DeviceChildState
	{
		public string Ref { get; init; } = "";
		
		// True once the device moved it off pending; false while it is still standing
		// as pending on the device.
		public bool Reviewed { get; init; }
		
		// The clear token a parent records for this state: the ref together with its
		// current review flag.
		public string AckToken => Ref + ":" + (Reviewed ? "1" : "0");
	}
	
	// Fills the standard DeviceAlert fields from the companion ones when they are blank;
	// a child-audience or read-only alert is stripped of its lines and window.
	public static class DeviceAlertNormalizer
	{
		/// <summary>
		/// Returns a new record and leaves the argument untouched. The argument must not be null.
		/// </summary>
		public static DeviceAlert Normalize(DeviceAlert a)
		{
			// A read-only alert is treated as a child alert even when its audience says "self", so
			// it is relabelled and stripped the same way. The audience match ignores case.
			var child = string.Equals(a.Audience, "child", StringComparison.OrdinalIgnoreCase)
				|| a.ReadOnly;
			
			// A whitespace-only Id counts as absent and falls back to Ref.
			var id = !string.IsNullOrWhiteSpace(a.Id) ? a.Id : a.Ref ?? "";
			// Companion fields fill in only when the standard one is blank, whitespace or empty.
			// UpdatedAt of 0 or less takes CreatedAt; for example, UpdatedAt 0 and CreatedAt 1500
			// give 1500.
			var normalized = a with
			{
				Id = id,
				Title = !string.IsNullOrWhiteSpace(a.Title) ? a.Title : a.Headline ?? "",
				Summary = !string.IsNullOrWhiteSpace(a.Summary) ? a.Summary : a.WhatHappened ?? "",
				Guidance = a.Guidance is { Length: > 0 } ? a.Guidance : a.WhatYouCanDo ?? [],
				UpdatedAt = a.UpdatedAt > 0 ? a.UpdatedAt : a.CreatedAt,
			};
			
			// The window is zeroed, which is the "not reported" value, and the cited lines are
			// cleared, so a child alert reaches the client with no excerpts to resolve.
			return !child
				? normalized
				: normalized with
				{
					Audience = "child",
					ReadOnly = true,
					FlaggedLines = [],
					LineIds = [],
					Sensitive = normalized.Sensitive,
					WindowStartedAt = 0,
					WindowEndedAt = 0
				};
		}
	}
}
