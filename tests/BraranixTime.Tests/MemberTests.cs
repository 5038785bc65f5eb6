/*
 * Exercises the member, plan, visit-point, club profile, permission and demo routes, mostly
 * through Licensed and LicensedJson, and then checks both the store in Db and the shaped state
 * reply. NewMember builds one valid registration body, and each test changes a field or two so
 * that every refusal can be tied to that field. Stamp and Date convert between DateTime and the
 * minute-precision text stamps, which lets tests compute expected end dates. Refused returns the
 * message of whatever exception a refused call throws, and Rows turns reply lists into
 * dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Members, plans, visit points, the club profile and /api/state, run behind the licence check.
/// </summary>
public class MemberTests
{
    /// <summary>
    /// The invariant culture keeps the separators fixed on any locale, giving stamps such as
    /// 2026-01-01T00:00.
    /// </summary>
    static string Stamp(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture); }
    static DateTime Date(string s) { return DateTime.ParseExact(s, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Cast throws if any row is not a string-keyed dictionary.
    /// </summary>
    static List<Dictionary<string, object>> Rows(object list) { return ((IEnumerable)list).Cast<Dictionary<string, object>>().ToList(); }
    /// <summary>
    /// ThrowsAny accepts derived exception types and fails the test if nothing is thrown.
    /// </summary>
    static string Refused(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }
    static string PlanId(Dictionary<string, object> reply) { return (string)((Dictionary<string, object>)reply["plan"])["id"]; }

    /// <summary>
    /// A registration body as the dashboard's add page sends it; pairs replace or add fields.
    /// </summary>
    static Dictionary<string, object> NewMember(string id, params object[] pairs)
    {
        // By default the member started yesterday, ends in ten days and is on plan 30. The card is
        // 77 followed by the id, so 1001 and 1002 get the distinct cards 771001 and 771002.
        var body = TestServer.Body(new { id, name = "Lina Karim", phone = "0750 111 2222", card = "77" + id, methods = new[] { "card" }, start = Stamp(DateTime.Now.AddDays(-1)), end = Stamp(DateTime.Now.AddDays(10)), plan = "30", notes = "" });
        // Pairs are read as name then value, and an odd count throws when the missing value is
        // read.
        for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
        return body;
    }

    /// <summary>
    /// Builds a solid-colour PNG of the given size as a data URI, used for the logo size and
    /// re-encoding checks.
    /// </summary>
    static string Png(int width, int height)
    {
        using (var image = new Bitmap(width, height))
        using (var buffer = new MemoryStream())
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.OrangeRed);
            image.Save(buffer, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(buffer.ToArray());
        }
    }

    [Fact]
    public void RegistrationRenewalAndSuspensionShowInState()
    {
        using (var t = new TestServer())
        {
            // The device's secret should show in state only as hasPassword true.
            t.Db.devices.Add(new Device { id = "gate", name = "Gate", host = "127.0.0.1", secret = "device-pass", icons = new[] { "door" }, capabilities = new[] { "card", "face" } });
            var saved = t.LicensedJson("/api/member/save", NewMember("1001", "deviceIds", new[] { "gate" }, "amount", "25000", "currency", "IQD"));
            Assert.Equal(true, saved["registration"]);
            // The end is captured before renewal, so 30 days are added to it: 2026-03-10T09:00
            // becomes 2026-04-09T09:00.
            string end = t.Db.members.Single().end;
            t.Licensed("/api/member/renew", new { id = "1001", plan = "30", amount = "10.5", currency = "USD" });
            t.Licensed("/api/member/suspend", new { id = "1001" });

            var state = t.LicensedJson("/api/state", null);
            var member = Rows(state["members"]).Single();
            Assert.Equal("Suspended", member["status"]);
            Assert.Equal(Stamp(Date(end).AddDays(30)), member["end"]);
            Assert.Equal(new[] { "gate" }, ((IEnumerable)member["deviceIds"]).Cast<string>());
            // Devices that are saved but never sent show as pending.
            Assert.Equal("Pending · not sent", member["sync"]);
            // Receipts keep the amount and currency as entered, one for the registration and one
            // for the renewal, in that order.
            Assert.Equal(new[] { "Registration 25000 IQD", "Renewal 10.5 USD" }, Rows(state["receipts"]).Select(r => r["action"] + " " + r["amount"] + " " + r["currency"]));
            var device = Rows(state["devices"]).Single();
            Assert.Equal(true, device["hasPassword"]); Assert.Equal("127.0.0.1", device["ip"]); Assert.Equal(new[] { "door" }, ((IEnumerable)device["icon"]).Cast<string>());
            var actions = Rows(state["history"]).Select(h => (string)h["action"]).ToArray();
            Assert.Contains("Register member", actions); Assert.Contains("Renew membership", actions); Assert.Contains("Suspend member", actions);

            // A second suspend switches the member back to Active.
            t.Licensed("/api/member/suspend", new { id = "1001" });
            Assert.Equal("Active", Rows(t.LicensedJson("/api/state", null)["members"]).Single()["status"]);
        }
    }

    [Fact]
    public void MemberSaveRefusesBadInputBeforeChangingTheStore()
    {
        using (var t = new TestServer())
        {
            t.Db.devices.Add(new Device { id = "cards", name = "Card gate", capabilities = new[] { "card" } });
            // One valid member is saved first so that the duplicate checks below have something to
            // clash with.
            t.Licensed("/api/member/save", NewMember("1001"));
            // Each refusal below changes a single field. The final asserts prove that none of them
            // changed the members, plans or receipts.
            Assert.Contains("1–14 digits", Refused(() => t.Licensed("/api/member/save", NewMember("12a"))));
            Assert.Contains("already exists", Refused(() => t.Licensed("/api/member/save", NewMember("1001", "card", "5555"))));
            // 771001 is member 1001's default card, so 1002 cannot use it.
            Assert.Contains("another member", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "card", "771001"))));
            Assert.Contains("card number", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "card", ""))));
            Assert.Contains("after the start", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "end", Stamp(DateTime.Now.AddDays(-2))))));
            // An originalId that names another member is an id change, which is refused.
            Assert.Contains("cannot be changed", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "originalId", "1001"))));
            Assert.Contains("device password", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "methods", new[] { "password" }))));
            Assert.Contains("must be a list", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "deviceIds", "cards"))));
            // Asking for face on a device that only has card is refused as not configured.
            Assert.Contains("not configured", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "methods", new[] { "card", "face" }, "deviceIds", new[] { "cards" }))));
            // Amounts with group separators are refused as invalid payments, and so is the EUR
            // currency.
            Assert.Contains("valid payment", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "amount", "1,000", "currency", "IQD"))));
            Assert.Contains("valid payment", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "amount", "5", "currency", "EUR"))));
            // Changing 1001's plan to 6m without a planReason is refused, and plan 30 remains.
            Assert.Contains("reason", Refused(() => t.Licensed("/api/member/save", NewMember("1001", "originalId", "1001", "plan", "6m"))));
            Assert.Equal(new[] { "1001" }, t.Db.members.Select(m => m.id));
            Assert.Equal("30", t.Db.members[0].plan);
            Assert.Empty(t.Db.receipts);
        }
    }

    [Fact]
    public void ImportedDraftIsReviewedThroughMemberSave()
    {
        using (var t = new TestServer())
        {
            // As /api/sync/import leaves a device member: suspended, no methods, marked as a draft.
            t.Db.members.Add(new Member { id = "3001", name = "Omar Aziz", start = Stamp(DateTime.Now), end = Stamp(DateTime.Now.AddDays(30)), plan = "30", suspended = true, sync = "Imported draft · not sent" });
            // The card is sent in Arabic-Indic digits and stored as 3001. The plan change carries
            // planReason, which history records as plan / reason.
            t.Licensed("/api/member/save", NewMember("3001", "originalId", "3001", "card", "٣٠٠١", "plan", "1y", "planReason", "Paid yearly", "amount", "120", "currency", "USD"));
            var member = t.Db.members.Single();
            Assert.Equal("3001", member.card);
            Assert.Equal("1y", member.plan);
            Assert.Equal("Pending · not sent", member.sync);
            // The review keeps the member suspended but changes the sync mark to pending.
            Assert.True(member.suspended);
            // A payment made on an edit is recorded as a Payment receipt.
            Assert.Equal("Payment", t.Db.receipts.Single().action);
            Assert.Contains(t.Db.history, h => h.action == "Assign membership plan" && h.detail == "1y / Paid yearly");
            Assert.Contains(t.Db.history, h => h.action == "Edit member");
        }
    }

    [Fact]
    public void PlansAreCreatedSavedAndUsedForRenewal()
    {
        using (var t = new TestServer())
        {
            string created = PlanId(t.LicensedJson("/api/plan/create", new { name = "Quarter", unit = "months", duration = "3" }));
            // Plan names compare case-insensitively, so quarter clashes with Quarter.
            Assert.Contains("already exists", Refused(() => t.Licensed("/api/plan/create", new { name = "quarter", unit = "days", duration = "90" })));
            Assert.Contains("1 day to 10 years", Refused(() => t.Licensed("/api/plan/create", new { name = "Long", unit = "years", duration = "11" })));
            // Create refuses a visits unit with the same 1 day to 10 years message.
            Assert.Contains("1 day to 10 years", Refused(() => t.Licensed("/api/plan/create", new { name = "Visits", unit = "visits", duration = "10" })));

            // Save without an id creates a plan and stores the price as a decimal.
            string saved = PlanId(t.LicensedJson("/api/plan/save", new { name = "Morning", unit = "days", duration = "60", price = "1500.50", currency = "IQD" }));
            Assert.Equal(1500.50m, t.Db.plans.Single(p => p.id == saved).price);
            Assert.Contains("valid price", Refused(() => t.Licensed("/api/plan/save", new { id = saved, name = "Morning", unit = "days", duration = "60", price = "1,500", currency = "IQD" })));
            Assert.Contains("already exists", Refused(() => t.Licensed("/api/plan/save", new { id = saved, name = "QUARTER", unit = "days", duration = "60", currency = "IQD" })));
            // An unknown id is refused instead of creating a plan.
            Assert.Contains("not found", Refused(() => t.Licensed("/api/plan/save", new { id = "plan-x", name = "Other", unit = "days", duration = "60", currency = "IQD" })));

            t.Licensed("/api/member/save", NewMember("1001", "plan", saved));
            t.Licensed("/api/plan/save", new { id = saved, name = "Morning", unit = "days", duration = "60", currency = "IQD", enabled = "false" });
            // A disabled plan is refused for a new member.
            Assert.Contains("disabled", Refused(() => t.Licensed("/api/member/save", NewMember("1002", "plan", saved))));
            // A disabled plan still saves for the member already on it.
            t.Licensed("/api/member/save", NewMember("1001", "originalId", "1001", "plan", saved, "notes", "kept"));

            string end = t.Db.members.Single().end;
            // The three-month plan moves the end by calendar months, so an end of 2026-01-31
            // becomes 2026-04-30 through AddMonths.
            t.Licensed("/api/member/renew", new { id = "1001", plan = created });
            Assert.Equal(Stamp(Date(end).AddMonths(3)), t.Db.members.Single().end);
            // A custom renewal end earlier than the current end is refused.
            Assert.Contains("later than", Refused(() => t.Licensed("/api/member/renew", new { id = "1001", plan = "custom", end = Stamp(DateTime.Now.AddDays(1)) })));
            // The disabled plan is still listed, after Quarter, in state.
            Assert.Equal(new[] { "Quarter", "Morning" }, Rows(t.LicensedJson("/api/state", null)["plans"]).Select(p => p["name"]));
        }
    }

    [Fact]
    public void VisitPlanPointsAdjustmentAndTestEntry()
    {
        using (var t = new TestServer())
        {
            string plan = PlanId(t.LicensedJson("/api/plan/save", new { name = "Twenty visits", unit = "visits", duration = "20", currency = "IQD" }));
            t.Licensed("/api/member/save", NewMember("1001", "plan", plan));
            t.Licensed("/api/member/save", NewMember("1002"));
            var member = t.Db.members[0];
            // A visits plan makes the member points-based, with 20 points granted and the fixed
            // end stamp 2037-12-31T23:59.
            Assert.True(member.isPoints); Assert.Equal(20, member.pointsGranted); Assert.Equal("2037-12-31T23:59", member.end);

            // An adjustment of -5 leaves 15 points and records one visit of kind adjustment.
            t.Licensed("/api/points/adjust", new { memberId = "1001", delta = "-5", reason = "Refund of two classes" });
            Assert.Equal(15, member.pointsRemaining);
            Assert.Equal("adjustment", t.Db.visits.Single().kind);
            Assert.Contains("reason", Refused(() => t.Licensed("/api/points/adjust", new { memberId = "1001", delta = "2", reason = " " })));
            // -16 would take the 15 points below zero, so it is refused with the allowed range.
            Assert.Contains("between 0 and 100000", Refused(() => t.Licensed("/api/points/adjust", new { memberId = "1001", delta = "-16", reason = "Too many" })));
            Assert.Contains("time-based", Refused(() => t.Licensed("/api/points/adjust", new { memberId = "1002", delta = "1", reason = "Bonus visit" })));
            // The time-based member 1002 cannot be renewed onto the visits plan directly.
            Assert.Contains("Edit first", Refused(() => t.Licensed("/api/member/renew", new { id = "1002", plan = plan })));

            t.Licensed("/api/member/renew", new { id = "1001", plan = plan, amount = "30000", currency = "IQD" });
            // Renewal adds another 20 to both counts: remaining goes from 15 to 35 and granted
            // from 20 to 40.
            Assert.Equal(35, member.pointsRemaining); Assert.Equal(40, member.pointsGranted);

            var entry = new { memberId = "1001", eventId = "evt-00000001", kind = "entry" };
            // Test entries are refused until mobileTest is set on the member.
            Assert.Contains("mobile test", Refused(() => t.Licensed("/api/points/test-entry", entry)));
            t.Licensed("/api/member/save", NewMember("1001", "plan", plan, "originalId", "1001", "mobileTest", "true"));
            // An entry takes one point, 35 to 34. Repeating its eventId is flagged as a duplicate,
            // and neither the duplicate nor the exit changes the count.
            Assert.Equal(34, t.LicensedJson("/api/points/test-entry", entry)["remaining"]);
            Assert.Equal(true, t.LicensedJson("/api/points/test-entry", entry)["duplicate"]);
            Assert.Equal(34, t.LicensedJson("/api/points/test-entry", new { memberId = "1001", eventId = "evt-00000002", kind = "exit" })["remaining"]);
            var shown = Rows(t.LicensedJson("/api/state", null)["members"]).First();
            Assert.Equal(34, shown["pointsRemaining"]); Assert.Equal("Active", shown["status"]);
        }
    }

    [Fact]
    public void ClubDetailsSaveAnOptimisedLogo()
    {
        using (var t = new TestServer())
        {
            // The name is trimmed, and the logo comes back as a PNG data URI that keeps its 120 by
            // 60 size.
            t.Licensed("/api/gym/save", new { name = " Iron House ", address = "Erbil", phone = "0750 000 0000", logo = Png(120, 60) });
            var gym = (Dictionary<string, object>)t.LicensedJson("/api/state", null)["gym"];
            Assert.Equal("Iron House", gym["name"]);
            string logo = (string)gym["logo"];
            Assert.StartsWith("data:image/png;base64,", logo);
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(logo.Substring(logo.IndexOf(',') + 1)))))
                Assert.Equal(new Size(120, 60), image.Size);

            // A side over 2000 pixels and a GIF data URI are both refused with the size message.
            Assert.Contains("2000 x 2000", Refused(() => t.Licensed("/api/gym/save", new { name = "Big", logo = Png(2001, 10) })));
            Assert.Contains("2000 x 2000", Refused(() => t.Licensed("/api/gym/save", new { name = "Gif", logo = "data:image/gif;base64,R0lGODlhAQABAAAAACw=" })));
            Assert.Contains("too long", Refused(() => t.Licensed("/api/gym/save", new { name = new string('x', 101) })));
            // The refusals leave the saved name unchanged.
            Assert.Equal("Iron House", t.Db.gym.name);
            // Saving without a logo clears the stored logo to an empty string.
            t.Licensed("/api/gym/save", new { name = "Iron House" });
            Assert.Equal("", t.Db.gym.logo);
        }
    }

    [Fact]
    public void DemoStartsWithItsSeedUsable()
    {
        using (var t = new TestServer(demo: true))
        {
            // The demo seed has one device, and every member is bound to it through deviceIds or
            // the single deviceId.
            Assert.Equal("demo-gate", t.Db.devices.Single().id);
            Assert.All(t.Db.members, m => Assert.Equal(new[] { "demo-gate" }, m.deviceIds.Length > 0 ? m.deviceIds : new[] { m.deviceId }));
            Assert.False(File.Exists(Path.Combine(t.Data, "gym-before-hikvision-only.bin")));
            Assert.Equal(true, t.LicensedJson("/api/doors/list", new { deviceId = "demo-gate" })["demo"]);
            Assert.Contains("Demo only", t.LicensedJson("/api/member/sync", new { id = "1001" })["message"].ToString());
            t.Licensed("/api/member/save", NewMember("1004", "methods", new[] { "card", "face" }, "deviceIds", new[] { "demo-gate" }));
            var state = t.LicensedJson("/api/state", null);
            Assert.Equal(true, state["demo"]);
            // The three seeded members, with the third expired, are followed by 1004.
            Assert.Equal(new[] { "Active", "Active", "Expired", "Active" }, Rows(state["members"]).Select(m => m["status"]));
            Assert.Equal("Demo only", Rows(state["members"]).Last()["sync"]);
            // The demo archive returns a total of 0. A from date later than the to date is refused
            // with the 366-day message.
            var archive = t.LicensedJson("/api/archive", new { deviceId = "demo-gate", sn = "GATE-1", from = "2026-01-01", to = "2026-01-31", page = "1" });
            Assert.Equal(0, archive["total"]);
            Assert.Contains("366 days", Refused(() => t.Licensed("/api/archive", new { deviceId = "demo-gate", sn = "GATE-1", from = "2026-02-01", to = "2026-01-31", page = "1" })));
        }
    }

    [Fact]
    public void OperatorWithOnlyTheAddPageSavesMembersAndNothingElse()
    {
        using (var t = new TestServer())
        {
            t.Db.devices.Add(new Device { id = "gate", name = "Gate", capabilities = new[] { "card" } });
            t.Licensed("/api/member/save", NewMember("1001", "amount", "100", "currency", "USD"));
            // AccountSession is called by name to build sessions for accounts that never log in,
            // with a given role and permissions.
            var desk = t.Call<Session>("AccountSession", new Account { name = "desk", role = "operator", permissions = new[] { "add" } }, DateTime.MaxValue, null);
            t.Licensed("/api/member/save", NewMember("1002"), desk);
            // With only the add permission, choosing a plan other than the default is refused as
            // admin-only.
            Assert.Contains("Only Admin", Refused(() => t.Licensed("/api/member/save", NewMember("1003", "plan", "6m"), desk)));
            // The body carries every field these routes read, so each refusal is about permission
            // and not about input.
            foreach (string path in new[] { "/api/member/renew", "/api/member/suspend", "/api/archive", "/api/doors/list", "/api/plan/create", "/api/plan/save", "/api/points/adjust", "/api/gym/save" })
                Assert.Contains("permission", Refused(() => t.Licensed(path, new { id = "1001", memberId = "1001", deviceId = "gate", plan = "30", name = "X" }, desk)));
            // Operator state shows the members but hides receipts, history, users and online, and
            // the licence object carries only active, message and status.
            var state = t.LicensedJson("/api/state", null, desk);
            Assert.Equal(2, Rows(state["members"]).Count);
            Assert.Empty((IEnumerable)state["receipts"]); Assert.Empty((IEnumerable)state["history"]);
            Assert.Null(state["users"]); Assert.Null(state["online"]);
            Assert.Equal(new[] { "active", "message", "status" }, ((Dictionary<string, object>)state["license"]).Keys.OrderBy(k => k));

            // A supervisor may suspend and reach the archive, but not register.
            var floor = t.Call<Session>("AccountSession", new Account { name = "floor", role = "supervisor" }, DateTime.MaxValue, null);
            t.Licensed("/api/member/suspend", new { id = "1002" }, floor);
            // members[1] is 1002 because saves append in order.
            Assert.True(t.Db.members[1].suspended);
            // The supervisor gets past the archive permission and is refused later at the device
            // profile check.
            Assert.Contains("direct SDK profile", Refused(() => t.Licensed("/api/archive", new { deviceId = "gate", sn = "GATE-1", from = "2026-01-01", to = "2026-01-02", page = "1" }, floor)));
            Assert.Contains("permission", Refused(() => t.Licensed("/api/member/save", NewMember("1004"), floor)));
            var seen = t.LicensedJson("/api/state", null, floor);
            // The supervisor sees history but not receipts.
            Assert.Empty((IEnumerable)seen["receipts"]); Assert.NotEmpty((IEnumerable)seen["history"]);
        }
    }

    [Fact]
    public void MemberSaveWithoutLicenceIsRefused()
    {
        using (var t = new TestServer(demo: true))
        {
            // An unactivated demo refuses the save with activationRequired. The three seeded
            // members stay, and state hides them all.
            var reply = t.Post("/api/member/save", NewMember("1004"));
            Assert.Equal(400, reply.Status);
            Assert.Equal(true, reply.Json["activationRequired"]);
            Assert.Equal(3, t.Db.members.Count);
            Assert.Empty((IEnumerable)t.Post("/api/state", null).Json["members"]);
        }
    }
}
