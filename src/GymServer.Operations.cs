/*
 * Routes dashboard API paths to their handlers and implements member, plan, device, sync, archive
 * and door operations on the shared db. Most handlers check the session role with Require, read
 * the request through S and A, change db in memory, log to history and call Save. Several device
 * calls save a log entry or a pending sync state before contacting the device and save the outcome
 * afterwards, so a record remains if the call fails midway. In demo mode the handlers return
 * canned results instead of contacting devices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal partial class GymServer : IDisposable {
    /// <summary>
    /// Checks run in order, so an exact path that shares a prefix must come first; /api/sync/verify
    /// is tested before the /api/sync/ prefix. /api/plan/save goes to PointOperation, while
    /// /api/plan/create has its own handler.
    /// </summary>
    private object OperationCore(string path, Dictionary<string, object> b, Session u) {
        if (path == "/api/state") return State(u);
        if (path == "/api/license") return GymActivate(b, u);
        if (path.StartsWith("/api/update/")) return GymUpdateAction(path, b, u);
        if (path == "/api/maintenance/backup") {
            Require(u, new[] { "admin" });
            // Saves first so gym.bin on disk reflects the current state. Its raw bytes are then
            // returned base64-encoded under a timestamped file name.
            Save();
            return new {
                fileName = "BRARANIX-GYM-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".adtgym",
                base64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, "gym.bin"))),
                message = "Encrypted backup created. Restore requires this Windows account."
            };
        }
        if (path == "/api/device/entry-monitor") return EntryMonitoringSettings(b, u);
        if (path.StartsWith("/api/online/")) return OnlineOperation(path, b, u);
        if (path.StartsWith("/api/mobile/")) return MobileOperation(path, b, u);
        if (path.StartsWith("/api/points/") || path == "/api/plan/save") return PointOperation(path, b, u);
        if (path == "/api/maintenance/reset") return ResetAttendanceData(b, u);
        if (path == "/api/enrollment/capabilities" || path == "/api/enrollment/collect") return Enrollment(path, b, u);
        if (path == "/api/device/icons") {
            Require(u, new[] { "admin" });
            Device device = FindDevice(S(b, "deviceId"));
            string[] icons = A(b, "icons");
            // Icons are validated before assignment, so a rejected list leaves the device
            // unchanged.
            ValidateDeviceIcons(icons);
            device.icons = icons;
            Log(u.name, "Change device icons", device.id, string.Join(",", icons));
            Save();
            return new { message = "Device icons saved." };
        }
        if (path == "/api/plan/create") return CreatePlan(b, u);
        if (path == "/api/zk/probe") throw new Exception("Only Hikvision and Akuvox testing are enabled in this version.");
        if (path == "/api/sync/verify") return VerifySelectedMember(b, u);
        if (path.StartsWith("/api/sync/")) return SyncOperation(path, b, u);
        if (path == "/api/member/save") return SaveMember(b, u);
        if (path == "/api/member/renew") return RenewMember(b, u);
        if (path == "/api/member/suspend") {
            Require(u, new[] { "admin", "supervisor" });
            Member member = FindMember(S(b, "id"));
            // The request toggles suspension rather than setting it, so sending it twice restores
            // the member. Only the local record changes, and sync marks it for delivery.
            member.suspended = !member.suspended;
            member.sync = demo ? "Demo only" : "Pending · not sent";
            Log(u.name, member.suspended ? "Suspend member" : "Restore member", member.id, "Pending delivery to access system");
            Save();
            return new { message = "Local status changed. Send it to the access system to apply it there." };
        }
        if (path == "/api/device/remove") return RemoveAttendanceDevice(S(b, "id"), u);
        if (path == "/api/device/save") return SaveDevice(b, u);
        if (path == "/api/gym/save") return SaveLocationProfile(b, u, false);
        if (path == "/api/defaults") {
            Require(u, new[] { "admin" });
            string plan = S(b, "plan");
            // Accepts the built-in plan ids 30, 6m and 1y, or the id of a stored custom plan.
            bool known = new[] { "30", "6m", "1y" }.Contains(plan) || db.plans.Any(p => p.id == plan);
            if (!known) throw new Exception("Choose 30 days, 6 months or 1 year.");
            db.defaultPlan = plan;
            Log(u.name, "Change default subscription", "", db.defaultPlan);
            Save();
            return new { message = "Default subscription saved." };
        }
        if (path == "/api/user/save") return SaveStaffAccount(b, u);
        if (path == "/api/connection/test-draft") return TestDeviceDraft(b, u);
        if (path == "/api/connection/certificate") return ReadDeviceCertificate(b, u);
        if (path == "/api/connection/test") {
            Require(u, new[] { "admin" });
            Device device = FindDevice(S(b, "deviceId"));
            if (!demo && IsVendor(device)) return VendorSdk.Test(device);
            if (demo) return new { message = "Demo connection only. No physical device was contacted." };
            // For other connections, a one-row access-level list request serves as the
            // reachability check.
            Remote(device, "accLevel/list?pageNo=1&pageSize=1", "GET", null);
            return new { message = "API responded successfully. Device compatibility and offline expiry still require testing." };
        }
        if (path == "/api/member/sync") return SyncMember(b, u);
        if (path == "/api/archive") return Archive(b);
        if (path == "/api/doors/list") return ListDoors(b, u);
        if (path == "/api/door/open") return OpenDoor(b, u);
        if (path == "/api/door/state") return DoorState(b, u);
        throw new Exception("Unknown operation.");
    }

    /// <summary>
    /// Reader enrollment. The akuvox adapter uses the stored device port and only reads cards.
    /// Other adapters need the terminal web port in the request and a stored secret. Face and
    /// fingerprint capture require a member already assigned to this device who also lists the
    /// method. The method listing is waived for an admin when the reader allows the method and the
    /// member id also belongs to an attendance employee.
    /// </summary>
    private object Enrollment(string path, Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin", "operator" });
        Device device = FindDevice(S(b, "deviceId"));
        if (!device.isReader) throw new Exception("Enable Use as reader for this device in Settings first.");
        if (path == "/api/enrollment/collect" && device.readerMethods != null && !device.readerMethods.Contains(S(b, "method"))) throw new Exception("Enable this method in the reader settings first.");
        if (demo) throw new Exception("Reader enrollment needs the live application.");
        int webPort = device.port;
        // For akuvox, webPort keeps device.port; other adapters must send a port within 1–65535.
        if (device.adapter != "akuvox" && (!int.TryParse(S(b, "webPort"), out webPort) || webPort < 1 || webPort > 65535)) throw new Exception("Enter the terminal web port.");
        if (device.adapter == "akuvox") {
            if (path == "/api/enrollment/capabilities") return AkuvoxApi.ReaderCapabilities(device);
            if (S(b, "method") != "card") throw new Exception("Remote face/fingerprint capture is not exposed by this Akuvox API. Enroll biometrics on the terminal.");
            if (!device.capabilities.Contains("card")) throw new Exception("Card reading is not configured for this device.");
            return AkuvoxApi.ReadCard(device);
        }
        if (string.IsNullOrEmpty(device.secret)) throw new Exception("Save the terminal account first.");
        if (path == "/api/enrollment/capabilities") return TerminalEnrollment.Capabilities(device, webPort);
        string method = S(b, "method");
        if (!new[] { "card", "face", "fingerprint" }.Contains(method)) throw new Exception("Select card, face or fingerprint.");
        if (!device.capabilities.Contains(method)) throw new Exception("This method is not configured for the selected device.");
        Member member = null;
        int finger = 1;
        if (method != "card") {
            member = FindMember(S(b, "memberId"));
            bool readerOverride = u.role == "admin" && device.readerMethods != null && device.readerMethods.Contains(method) && db.attendance.employees.Any(x => x.id == member.id);
            // Reads as: fail when the device isn't assigned to the member, or when no admin
            // override applies and the member's methods lack this one.
            if (!MemberDevices(member).Contains(device.id) || !readerOverride && !member.methods.Contains(method)) throw new Exception("Save this method and selected device on the member first.");
            // Card reads skip this block, keeping member null and finger 1.
            if (!int.TryParse(S(b, "finger"), out finger) || finger < 1 || finger > 10) throw new Exception("Choose finger 1 to 10.");
        }
        string target = member == null ? "card read only" : member.id;
        // The start is logged and saved before the terminal is contacted, so an interrupted
        // collection still leaves a record.
        Log(u.name, "Terminal collection started", device.id, method + " / " + target);
        Save();
        try {
            object result = TerminalEnrollment.Collect(device, webPort, method, member, finger, null, false);
            // The logged outcome is true only when the serialized result contains the text
            // enrolled":true.
            Log(u.name, "Terminal collection result", device.id, method + " / " + target + " / " + Json().Serialize(result).Contains("enrolled\":true"));
            Save();
            return result;
        } catch {
            // Any failure is recorded as unconfirmed, since the terminal may already have acted,
            // then rethrown.
            Log(u.name, "Terminal collection not confirmed", device.id, method + "; check terminal before retrying");
            Save();
            throw;
        }
    }

    private object CreatePlan(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin" });
        string name = S(b, "name").Trim();
        string unit = S(b, "unit");
        if (name.Length < 1 || name.Length > 60) throw new Exception("Enter a plan name up to 60 characters.");
        // The 100-plan cap counts every stored plan, whatever its unit.
        if (db.plans.Count >= 100) throw new Exception("Up to 100 additional plans are supported.");
        if (db.plans.Any(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))) throw new Exception("This plan name already exists.");
        int duration;
        // The upper bound depends on the unit: 3650 days, 120 months or 10 years. Example: 121
        // months is rejected, while 10 years passes.
        bool validDuration = int.TryParse(S(b, "duration"), out duration) && duration >= 1
            && new[] { "days", "months", "years" }.Contains(unit)
            && duration <= (unit == "days" ? 3650 : unit == "months" ? 120 : 10);
        if (!validDuration) throw new Exception("Choose a duration from 1 day to 10 years.");
        // Ids are "plan-" followed by a 32-character GUID.
        MembershipPlan plan = new MembershipPlan { id = "plan-" + Guid.NewGuid().ToString("N"), name = name, unit = unit, duration = duration };
        db.plans.Add(plan);
        Log(u.name, "Create membership plan", plan.id, name + " / " + duration + " " + unit);
        Save();
        return new { message = "Membership plan created.", plan = plan };
    }

    /// <summary>
    /// Registers a member when originalId is empty, otherwise edits that member. All of this
    /// method's own checks run before the first field is written.
    /// </summary>
    private object SaveMember(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin", "operator" });
        ValidatePayment(b);
        string id = S(b, "id");
        string original = S(b, "originalId");
        string name = S(b, "name").Trim();
        // IDs are 1–14 ASCII digits and may not change on edit, which is checked further down.
        if (!Regex.IsMatch(id, "^[0-9]{1,14}$")) throw new Exception("Member ID must contain 1–14 digits.");
        if (!ValidMemberName(name)) throw new Exception("Enter a member name up to 63 characters using letters, spaces and name punctuation.");
        if (S(b, "phone").Length > 32 || S(b, "notes").Length > 1000) throw new Exception("Phone or notes are too long.");
        string[] methods = A(b, "methods");
        ValidateMethods(methods);
        string card = AsciiCardDigits(S(b, "card").Trim());
        if (card != "" && !Regex.IsMatch(card, "^[0-9]{1,20}$")) throw new Exception("Card number must contain up to 20 digits.");
        if (methods.Contains("card") && card == "") throw new Exception("Enter the card number.");
        // For a new registration, original is empty, so a card held by any existing member is
        // rejected. On edit, the member's own card is allowed.
        if (card != "" && db.members.Any(x => x.card == card && x.id != original)) throw new Exception("This card belongs to another member.");
        string password = S(b, "accessPassword");
        if (password != "" && !Regex.IsMatch(password, "^[0-9]{4,8}$")) throw new Exception("Device password must contain 4–8 digits.");
        // The password method needs a password unless the edited member already has one. In that
        // case a blank field keeps the stored value, as the accessPassword assignment below shows.
        if (methods.Contains("password") && password == "" && (original == "" || !db.members.Any(x => x.id == original && !string.IsNullOrEmpty(x.accessPassword)))) throw new Exception("Enter a device password for this member.");
        DateTime start = Date(S(b, "start"));
        DateTime end = Date(S(b, "end"));
        if (end <= start) throw new Exception("Expiry must be after the start.");
        if (original != "" && original != id) throw new Exception("Member ID cannot be changed after registration.");
        if (original == "" && db.members.Any(x => x.id == id)) throw new Exception("This member ID already exists.");
        // A plain string is refused explicitly. Without deviceIds, the single deviceId is used if
        // one is given.
        if (b.ContainsKey("deviceIds") && b["deviceIds"] is string) throw new Exception("Device selection must be a list.");
        string[] deviceIds;
        if (b.ContainsKey("deviceIds")) deviceIds = A(b, "deviceIds");
        else deviceIds = S(b, "deviceId") != "" ? new[] { S(b, "deviceId") } : new string[0];
        if (deviceIds.Length > 64 || deviceIds.Any(x => string.IsNullOrWhiteSpace(x))) throw new Exception("Select up to 64 valid devices.");
        foreach (string deviceId in deviceIds) {
            Device selected = FindDevice(deviceId);
            // Every selected device must support all of the chosen identification methods.
            if (methods.Any(x => !selected.capabilities.Contains(x))) throw new Exception("The selected connection " + selected.name + " is not configured for all selected identification methods.");
        }
        string firstDevice = deviceIds.FirstOrDefault() ?? "";
        Member member = original == "" ? new Member() : FindMember(original);
        MembershipPlan plan = CheckMemberPlan(S(b, "plan"), original == "" ? null : member, u);
        // New registrations always count as a plan change. Edits that change the plan must give a
        // reason of at least 3 characters.
        bool planChanged = original == "" || member.plan != S(b, "plan");
        if (original != "" && planChanged && S(b, "planReason").Trim().Length < 3) throw new Exception("Enter a reason for changing the member plan.");
        // Captured before the dates are overwritten, for the edit log entry.
        string before = member.start + " / " + member.end;
        member.id = id;
        member.name = name;
        member.phone = S(b, "phone");
        member.card = card;
        member.start = Stamp(start);
        member.end = Stamp(end);
        // Dropping the password method clears the stored password.
        member.accessPassword = methods.Contains("password") ? (password != "" ? password : member.accessPassword) : "";
        member.methods = methods;
        member.plan = S(b, "plan");
        ApplyPointPlan(member, plan, planChanged);
        member.deviceId = firstDevice;
        member.deviceIds = deviceIds;
        member.notes = S(b, "notes");
        // Only admins can change mobileTest; for other roles it keeps its current value.
        if (u.role == "admin") member.mobileTest = S(b, "mobileTest") == "true";
        if (planChanged) Log(u.name, "Assign membership plan", member.id, member.plan + " / " + (original == "" ? "New registration" : S(b, "planReason")));
        member.sync = demo ? "Demo only" : "Pending · not sent";
        if (original == "") db.members.Add(member);
        // Payment runs after a new member has been added to db.members.
        Payment(b, member, original == "" ? "Registration" : "Payment");
        string detail = original == "" ? member.start + " / " + member.end : "Before: " + before + "; after: " + member.start + " / " + member.end;
        Log(u.name, original == "" ? "Register member" : "Edit member", id, detail);
        Save();
        return new {
            message = "Member saved locally. Device access has not been confirmed.",
            registration = original == "",
            receipt = new { member = member.id, name = member.name, end = member.end, amount = S(b, "amount"), currency = S(b, "currency"), time = DateTime.Now.ToString("s") }
        };
    }

    /// <summary>
    /// Admin renewal. A visit plan adds its duration to the balance of a member already on visits.
    /// Any other plan moves the expiry forward and clears the visit counters.
    /// </summary>
    private object RenewMember(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin" });
        ValidatePayment(b);
        Member member = FindMember(S(b, "id"));
        MembershipPlan chosen = CheckMemberPlan(S(b, "plan"), member, u);
        if (chosen != null && chosen.unit == "visits") {
            if (!member.isPoints) throw new Exception("Change to a visit plan in Edit first.");
            // The sum is taken as long so it cannot overflow before the 100000 cap is checked.
            if ((long)member.pointsRemaining + chosen.duration > 100000L) throw new Exception("Visit balance limit exceeded.");
            member.pointsRemaining += chosen.duration;
            member.pointsGranted += chosen.duration;
            member.plan = chosen.id;
            Payment(b, member, "Renewal");
            Log(u.name, "Purchase visit credit", member.id, chosen.duration + " visits added; remaining " + member.pointsRemaining);
            Save();
            return new { message = "Visit credit added. Hardware quota enforcement is not enabled in this local test." };
        }
        DateTime current = Date(member.end);
        // Extends from the later of the current expiry and now. Example: with expiry 10 days
        // ahead, plan 30 gives that expiry plus 30 days; with expiry last month, it gives now plus
        // 30.
        DateTime from = current > DateTime.Now ? current : DateTime.Now;
        string planId = S(b, "plan");
        DateTime next;
        if (planId == "30") next = from.AddDays(30);
        else if (planId == "6m") next = from.AddMonths(6);
        else if (planId == "1y") next = from.AddYears(1);
        else if (planId == "custom") next = Date(S(b, "end"));
        else {
            MembershipPlan plan = db.plans.Find(p => p.id == planId);
            if (plan == null) throw new Exception("Select a subscription plan.");
            next = plan.unit == "days" ? from.AddDays(plan.duration) : plan.unit == "months" ? from.AddMonths(plan.duration) : from.AddYears(plan.duration);
        }
        // This also rejects a custom end date at or before from.
        if (next <= from) throw new Exception("New expiry must be later than the current expiry or current time.");
        member.end = Stamp(next);
        member.plan = planId;
        member.isPoints = false;
        member.pointsRemaining = 0;
        member.pointsGranted = 0;
        member.sync = demo ? "Demo only" : "Pending · not sent";
        Payment(b, member, "Renewal");
        Log(u.name, "Renew membership", member.id, "Before: " + Stamp(current) + "; after: " + member.end);
        Save();
        return new { message = "Membership renewed locally. Send the updated permission to the access system." };
    }

    /// <summary>
    /// Requires admin, plus the creation license for a new device (empty id). Auto settings are
    /// resolved first and the resolved dictionary replaces b, so everything after works on concrete
    /// adapter values. The detection result is returned as connection.
    /// </summary>
    private object SaveDevice(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin" });
        string id = S(b, "id");
        string name = S(b, "name").Trim();
        if (id == "") RequireDeviceCreationLicense();
        if (name.Length < 1 || name.Length > 80) throw new Exception("Enter a connection name, up to 80 characters.");
        Dictionary<string, object> detected = null;
        if (NeedsDeviceDetection(b)) b = ResolveDeviceSettings(b, out detected);
        string adapter = S(b, "adapter");
        if (!new[] { "hik-sdk", "hik-isapi", "akuvox" }.Contains(adapter)) throw new Exception("Select Hikvision HCNetSDK, Hikvision ISAPI or Akuvox HTTP API.");
        Device device = id == "" ? new Device { id = Guid.NewGuid().ToString("N") } : FindDevice(id);
        ValidateVendorConfig(b, adapter);
        string[] capabilities = A(b, "capabilities");
        ValidateMethods(capabilities);
        if (b.ContainsKey("icons")) ValidateDeviceIcons(A(b, "icons"));
        if (!Regex.IsMatch(S(b, "department"), "^[A-Za-z0-9_-]{1,32}$")) throw new Exception("Enter a valid department code.");
        if (!Regex.IsMatch(S(b, "levelIds"), "^[A-Za-z0-9,_-]{0,2000}$")) throw new Exception("Enter valid access-level IDs.");
        bool readerValid = !b.ContainsKey("isReader") || new[] { "true", "false" }.Contains(S(b, "isReader").ToLowerInvariant());
        if (!readerValid) throw new Exception("Choose whether this device is used as a reader.");
        // For an existing hik device with a stored secret, changing adapter, host, port, transport
        // or username requires the password again. This matches ProbeDeviceSettings, which reuses
        // a stored secret only for an unchanged endpoint.
        if (id != "" && adapter.StartsWith("hik-") && device.secret != "" && S(b, "password") == "" && (device.adapter != adapter || device.host != S(b, "host").Trim() || device.port != int.Parse(S(b, "port")) || device.transport != S(b, "transport") || device.username != S(b, "username"))) throw new Exception("Enter the device password when changing the connection address or account.");
        ApplyVendorConfig(device, b, adapter);
        if (adapter == "akuvox" && b.ContainsKey("akuApiProfile")) device.akuApiProfile = S(b, "akuApiProfile");
        if (adapter == "akuvox" && b.ContainsKey("akuCardFormat")) device.akuCardFormat = S(b, "akuCardFormat");
        if (b.ContainsKey("isReader")) device.isReader = S(b, "isReader").Equals("true", StringComparison.OrdinalIgnoreCase);
        device.name = name;
        device.adapter = adapter;
        device.model = S(b, "model");
        device.location = S(b, "location");
        device.url = S(b, "url").TrimEnd('/');
        device.department = S(b, "department");
        device.levelIds = S(b, "levelIds");
        device.capabilities = capabilities;
        if (b.ContainsKey("icons")) device.icons = A(b, "icons");
        // A blank token keeps the stored one.
        if (S(b, "token") != "") device.token = S(b, "token");
        if (id == "") db.devices.Add(device);
        // Members assigned to this device are marked pending because the device configuration they
        // were sent to has changed.
        foreach (Member member in db.members.Where(x => MemberDevices(x).Contains(device.id))) {
            member.sync = "Pending · configuration changed";
        }
        Log(u.name, "Save access connection", device.id, device.name);
        Save();
        return new {
            message = detected == null ? "Connection saved. Test it before sending member permissions." : "Device detected and saved.",
            deviceId = device.id,
            connection = detected
        };
    }

    /// <summary>
    /// Without an explicit deviceId, a member with several devices goes to SyncAssignedDevices.
    /// Otherwise the request's device or the member's primary is used. Vendor devices go through
    /// VendorSync; the rest get two calls through Remote, person/add and then accLevel/syncPerson.
    /// </summary>
    private object SyncMember(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin" });
        Member member = FindMember(S(b, "id"));
        if (member.isPoints) throw new Exception("Visit-based device enforcement is not verified. This local test cannot send visit plans to physical devices.");
        if (member.sync.StartsWith("Imported draft")) throw new Exception("Review and save this imported draft before sending.");
        if (S(b, "deviceId") == "" && MemberDevices(member).Length > 1) return SyncAssignedDevices(member, u);
        Device device = FindDevice(S(b, "deviceId") != "" ? S(b, "deviceId") : member.deviceId);
        if (demo) {
            member.sync = "Demo only";
            Log(u.name, "Demo permission send", member.id, "No device contacted");
            Save();
            return new { message = "Demo only. No device contacted." };
        }
        if (IsVendor(device)) return VendorSync(device, member, u, null);
        if (member.methods.Contains("password")) throw new Exception("Password delivery is available only for supported Hikvision direct profiles.");
        if (device.levelIds == "") throw new Exception("Set the access-level IDs in connection settings first.");
        if (member.methods.Any(x => !device.capabilities.Contains(x))) throw new Exception("Identification method is not configured for this connection.");
        // The sending state is saved before the first remote call. If the process stops mid-send,
        // the stored status says the outcome is unknown rather than showing success.
        BeginDelivery(member, device);
        Log(u.name, "Permission send started", member.id, "Device outcome pending");
        member.sync = "Sending · outcome unknown";
        Save();
        try {
            Remote(device, "person/add", "POST", new {
                pin = member.id,
                name = member.name,
                deptCode = device.department,
                cardNo = member.card,
                isDisabled = member.suspended,
                isSendMail = false,
                accStartTime = Date(member.start).ToString("yyyy-MM-dd HH:mm:ss"),
                accEndTime = Date(member.end).ToString("yyyy-MM-dd HH:mm:ss"),
                accLevelIds = device.levelIds
            });
            // Links the member to the device's access levels after the person record is created.
            Remote(device, "accLevel/syncPerson?pin=" + Uri.EscapeDataString(member.id) + "&levelIds=" + Uri.EscapeDataString(device.levelIds), "POST", null);
            member.sync = "Server accepted · device unverified";
            Log(u.name, "Permission accepted by server", member.id, "Device application and biometric enrollment not verified");
            Save();
            return CompleteDelivery(member, device, u, true, null, null);
        } catch {
            UnknownDelivery(member, device);
            member.sync = "Unknown · verify before retry";
            Log(u.name, "Permission outcome unknown", member.id, "Check server and terminal before retrying");
            Save();
            throw;
        }
    }

    private object Archive(Dictionary<string, object> b) {
        Device device = FindDevice(S(b, "deviceId"));
        string serial = S(b, "sn");
        DateTime from, to;
        int page;
        // The serial is 1–80 letters, digits, _ or -. Dates are yyyy-MM-dd, with to not before
        // from and at most 366 days apart. The page is 1–10000.
        if (!(Regex.IsMatch(serial, "^[A-Za-z0-9_-]{1,80}$")
            && DateTime.TryParseExact(S(b, "from"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
            && DateTime.TryParseExact(S(b, "to"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)
            && to >= from
            && (to - from).TotalDays <= 366
            && int.TryParse(S(b, "page"), out page) && page >= 1 && page <= 10000)) throw new Exception("Choose a serial number, valid dates within 366 days and a valid page.");
        if (demo) return new { rows = new object[0], total = 0, demo = true };
        if (IsVendor(device)) throw new Exception("This direct SDK profile does not yet implement access-event archive retrieval. The archive remains available for ZKBio CVSecurity connections.");
        // Pages hold 50 rows, and the reply must carry data.data and data.total.
        Dictionary<string, object> response = Remote(device, "v2/transaction/device/" + Uri.EscapeDataString(serial) + "?pageNo=" + page + "&pageSize=50&startDate=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&endDate=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "GET", null);
        Dictionary<string, object> data = response.ContainsKey("data") ? response["data"] as Dictionary<string, object> : null;
        if (data == null || !data.ContainsKey("data") || !data.ContainsKey("total")) throw new Exception("Unsupported event response.");
        return new { rows = data["data"], total = data["total"], demo = false };
    }

    private object ListDoors(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin", "supervisor" });
        Device device = FindDevice(S(b, "deviceId"));
        if (demo) {
            if (IsVendor(device)) return VendorDoors(device, true);
            return new { doors = new[] { new { id = "demo-door", name = "Main entrance", deviceId = "demo-gate" } }, demo = true };
        }
        if (IsVendor(device)) return VendorDoors(device, false);
        List<object> doors = new List<object>();
        // Fetches 100 doors per page and stops at the first short page. A final page of exactly
        // 100 costs one more request, which returns fewer. More than 100 full pages throws.
        for (int page = 1; page <= 100; page++) {
            Dictionary<string, object> response = Remote(device, "door/list?pageNo=" + page + "&pageSize=100", "GET", null);
            IEnumerable rows = response.ContainsKey("data") ? response["data"] as IEnumerable : null;
            if (rows == null) throw new Exception("Unsupported door-list response.");
            object[] items = rows.Cast<object>().ToArray();
            doors.AddRange(items);
            if (items.Length < 100) return new { doors = doors, demo = false };
        }
        throw new Exception("Door list exceeds the supported page limit. Nothing was opened.");
    }

    private object OpenDoor(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin", "supervisor" });
        Device device = FindDevice(S(b, "deviceId"));
        string doorId = S(b, "doorId");
        int seconds;
        // Door ids are 1–128 characters, the open interval is 1–30 seconds, and confirm must be
        // "true".
        if (doorId.Length < 1 || doorId.Length > 128 || !int.TryParse(S(b, "seconds"), out seconds) || seconds < 1 || seconds > 30) throw new Exception("Choose a door and a duration of 1–30 seconds.");
        if (!string.Equals(S(b, "confirm"), "true", StringComparison.OrdinalIgnoreCase)) throw new Exception("Confirm the selected door before opening.");
        // Vendor devices are handed to VendorOpen before any of the logging here.
        if (!demo && IsVendor(device)) return VendorOpen(device, doorId, u, seconds);
        // The attempt is logged and saved before the command, so it is on record even when the
        // request fails.
        Log(u.name, demo ? "Demo door command" : "Door command started", doorId, device.name + " / " + seconds + " seconds");
        Save();
        if (demo) return new { message = "Demo command recorded. No physical door was opened." };
        try {
            Remote(device, "door/remoteOpenById?doorId=" + Uri.EscapeDataString(doorId) + "&interval=" + seconds, "POST", null);
            Log(u.name, "Door command accepted", doorId, "Physical opening not verified");
            Save();
            return new { message = "Server accepted the open command. Physical door opening is not verified; read the sensor status." };
        } catch {
            Log(u.name, "Door outcome unknown", doorId, "Check door before retrying");
            Save();
            throw;
        }
    }

    private object DoorState(Dictionary<string, object> b, Session u) {
        Require(u, new[] { "admin", "supervisor" });
        Device device = FindDevice(S(b, "deviceId"));
        string doorId = S(b, "doorId");
        string key = device.id + "/" + doorId;
        DateTime lastRead;
        // Reads are limited to one per device and door every 10 seconds, tracked in lastStates on
        // the server instance. The time is stored before the read, so a failed read still starts
        // the wait.
        if (lastStates.TryGetValue(key, out lastRead) && (DateTime.UtcNow - lastRead).TotalSeconds < 10) throw new Exception("Wait 10 seconds before reading this door again.");
        lastStates[key] = DateTime.UtcNow;
        if (demo) return new { state = new { connect = "Demo", sensor = "Demo only", relay = "Unknown", alarm = "Demo only" } };
        if (IsVendor(device)) return VendorSdk.DoorState(device, VendorDoorNumber(device, doorId));
        // The timestamp query value is the current Unix time in milliseconds.
        return Remote(device, "door/doorStateById?doorId=" + Uri.EscapeDataString(doorId) + "&timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "GET", null);
    }
}
