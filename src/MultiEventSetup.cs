/*
 * Sets up a display for a multi-event meet through two form posts to its API root: the first marks
 * the meet as started, the second saves its whole configuration with fixed default values. The
 * requests run in that order, and each must succeed before the next is sent. Any failure is raised
 * as an InvalidOperationException carrying an operator-facing message.
 */
namespace TorneVex;

static class MultiEventSetup {
	internal static async System.Threading.Tasks.Task SaveInitialAsync(System.Net.Http.HttpClient client,
			string apiRoot, string displayId, string name, string[] events, string boardType = "womens-multi") {
		using (System.Net.Http.HttpResponseMessage r = await client.PostAsync(apiRoot + "setMeetStarted_v1.nxscript",
				new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> {
					{"id", displayId}, {"started", "true"}}))) {
			if (!r.IsSuccessStatusCode)
				throw new System.InvalidOperationException("Starting the meet failed (HTTP "+(int)r.StatusCode+").");
		}
		// This runs only after the start request succeeded, and nothing here undoes that start if
		// saving then fails.
		using (System.Net.Http.HttpResponseMessage r = await client.PostAsync(apiRoot + "save_meet_v1.nxscript",
				new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> {
					{"id", displayId}, {"name", name}, {"tab", "handset"}, {"preset", "standard"},
					{"meetStatus", "0"}, {"boardType", boardType},
					{"file", events.Length > 0 && !string.IsNullOrEmpty(events[0]) ? SportEvent.ScriptName(events[0]) : "floorboard_v1.nxscript"},
					{"tableName", "<table_full_first_events_v2_"+(events.Length > 0 ? events[0] : "floor")+">"},
					{"rankings", "true"}, {"rankingTitle", ""}, {"rankingTitleSecond", ""},
					{"listLength", "10"}, {"subList", "years_all_v1.nxscript"}, {"awardsList", "medals_none_v1.nxscript"},
					{"subscriptionIndex", "0"}, {"teamsSubscriptionIndex", "0"}, {"conversionIndex", "0"},
					{"wComp_listIndex", "0"}, {"wVault_listIndex", "0"}, {"wBars_listIndex", "0"}, {"wBeam_listIndex", "0"},
					{"wFloor_listIndex", "0"}, {"wVaultFinals_listIndex", "0"}, {"wBarsFinals_listIndex", "0"},
					{"wBeamFinals_listIndex", "0"}, {"wFloorFinals_listIndex", "0"}, {"wAllAroundFinals_listIndex", "0"},
					{"wTeams_listIndex", "0"}, {"teamSizeLimit", "0"},
					{"mComp_listIndex", "0"}, {"mFloor_listIndex", "0"}, {"mPommel_listIndex", "0"}, {"mRings_listIndex", "0"},
					{"mVault_listIndex", "0"}, {"mBars_listIndex", "0"}, {"mHighBar_listIndex", "0"},
					{"mFloorFinals_listIndex", "0"}, {"mPommelFinals_listIndex", "0"}, {"mRingsFinals_listIndex", "0"},
					{"mVaultFinals_listIndex", "0"}, {"mBarsFinals_listIndex", "0"}, {"mHighBarFinals_listIndex", "0"},
					{"mAllAroundFinals_listIndex", "0"}}))) {
				string body = await r.Content.ReadAsStringAsync();
				// A success status alone is not enough: the body must also contain the literal
				// save_success true flag, so a 200 reply without that text still throws.
				bool accepted = r.IsSuccessStatusCode && body.Contains("\"save_success\":true");
				if (!accepted)
					throw new System.InvalidOperationException("Saving the meet configuration failed - the display did not confirm an update.");
		}
	}
}
