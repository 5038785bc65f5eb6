/*
 * Handles attendance backup downloads, remote face and fingerprint capture, photo normalisation,
 * sharing employees to terminals, and cached device health. A backup is two calls:
 * PrepareAttendanceBackup issues a one-minute, single-use ticket, and DownloadAttendanceBackup
 * checks it and streams the saved data file. Captured biometrics sit in attendanceBiometrics under
 * a random token for five minutes. Enrollment and sharing look the token up again through
 * GetAttendanceBiometric, and every exit path zeroes and drops the sample. ShareAttendanceEmployee
 * syncs the member to each target device, then pushes card, password, fingerprint and face
 * credentials, and returns one result per device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

partial class GymServer {
  object PrepareAttendanceBackup(Session admin) {
    DateTime now = DateTime.UtcNow;
    // Drops every expired ticket and any earlier ticket of the same admin, so each admin holds at
    // most one live ticket.
    string[] stale = attendanceBackupTickets.Where(item => item.Value.Item1 == admin.name || item.Value.Item2 <= now).Select(item => item.Key).ToArray();
    foreach (string old in stale) attendanceBackupTickets.Remove(old);
    string ticket = Random(24);
    attendanceBackupTickets[ticket] = Tuple.Create(admin.name, now.AddMinutes(1));
    return new { url = "/api/attendance/backup-download?ticket=" + ticket };
  }

  void DownloadAttendanceBackup(NetworkStream stream, string request, Dictionary<string, string> headers) {
    lock (gate) {
      string cookie;
      headers.TryGetValue("Cookie", out cookie);
      Session session = Current(cookie);
      string prefix = "/api/attendance/backup-download?ticket=";
      // A request without the expected prefix gets an empty ticket, which fails the lookup below.
      string ticket = request.StartsWith(prefix, StringComparison.Ordinal) ? request.Substring(prefix.Length) : "";
      Tuple<string, DateTime> issued;
      // The ticket must exist, belong to the signed-in admin, and not be past its expiry; any
      // failure gives the same 403 message.
      if (session == null || session.role != "admin" || !attendanceBackupTickets.TryGetValue(ticket, out issued) || issued.Item1 != session.name || issued.Item2 <= DateTime.UtcNow) {
        Reply(stream, 403, "text/plain", "Backup download expired. Request a new backup from BRARANIX TIME.", "");
        return;
      }
      // Removed before the file is read, so even a failed save uses up the ticket and the client
      // has to prepare a new one.
      attendanceBackupTickets.Remove(ticket);
      byte[] bytes;
      try {
        // Save runs first so the downloaded gym.bin matches the current in-memory state.
        Save();
        bytes = File.ReadAllBytes(Path.Combine(folder, "gym.bin"));
      } catch {
        Reply(stream, 500, "text/plain", "BRARANIX TIME could not prepare the backup file.", "");
        return;
      }
      string name = "BRARANIX-TIME-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".adttime";
      Reply(stream, 200, "application/octet-stream", bytes, "Content-Disposition: attachment; filename=" + name + "\r\n", false);
    }
  }

  static int AttendanceReaderPort(Device device, string requested = "") {
    if (device.adapter == "akuvox") return device.port;
    // For example, a hik-sdk device with readerWebPort 0 gives 80, and a hik-isapi device with
    // readerWebPort 0 falls back to device.port.
    if (requested == "") return device.readerWebPort > 0 ? device.readerWebPort : device.adapter == "hik-sdk" ? 80 : device.port;
    int port;
    // An explicit value must parse as 1 to 65535; "0" or "abc" throws.
    if (!int.TryParse(requested, out port) || port < 1 || port > 65535) throw new Exception("Enter the terminal web port.");
    return port;
  }

  AttendanceReaderProfile CheckAttendanceReader(Device device, int port, bool checkCard = true) {
    // Demo mode builds the profile from the stored capabilities, treating every method except
    // password as readable.
    if (demo) return new AttendanceReaderProfile {
      methods = device.capabilities,
      readMethods = device.capabilities.Where(method => method != "password").ToArray(),
      canSendPin = device.capabilities.Contains("password")
    };
    if (device.adapter == "hik-sdk" || device.adapter == "hik-isapi") return TerminalEnrollment.AttendanceReader(device, port);
    if (device.adapter == "akuvox") return AkuvoxApi.AttendanceReader(device, checkCard);
    throw new Exception("Reader capabilities cannot be verified for this device.");
  }

  /// <summary>
  /// The snapshot includes the secret, so a changed password also makes GetAttendanceBiometric
  /// reject an older capture.
  /// </summary>
  string BiometricConnection(Device reader) =>
    Json().Serialize(new { adapter = reader.adapter, host = reader.host, port = reader.port, transport = reader.transport, username = reader.username, secret = reader.secret });

  void RemoveAttendanceBiometric(string token) {
    AttendanceBiometric biometric;
    // An unknown or already removed token is a no-op, so both the timer and the finally blocks can
    // call this safely.
    if (!attendanceBiometrics.TryGetValue(token, out biometric)) return;
    attendanceBiometrics.Remove(token);
    // The sample is zeroed after removal, so any other holder of the same array also sees zeros.
    Array.Clear(biometric.Sample, 0, biometric.Sample.Length);
  }

  object CaptureAttendanceBiometric(Dictionary<string, object> body, Session user) {
    if (demo) throw new Exception("Reader enrollment needs the live application.");
    if (string.IsNullOrEmpty(user.credentialScope)) throw new Exception("Sign in to continue.");
    Device reader = FindDevice(S(body, "deviceId"));
    string method = S(body, "method");
    if (method != "face" && method != "fingerprint") throw new Exception("Select face or fingerprint.");
    if (!reader.isReader || reader.readerMethods == null || !reader.readerMethods.Contains(method)) throw new Exception("Enable this method in the reader settings first.");
    if (reader.adapter != "hik-sdk" && reader.adapter != "hik-isapi") throw new Exception("Remote biometric capture is unavailable for this device.");
    if (string.IsNullOrEmpty(reader.secret)) throw new Exception("Save the terminal account first.");
    // A capture is stale when it has expired or when it is the same owner's earlier capture of the
    // same method, so a new read replaces the old one.
    string[] stale = attendanceBiometrics.Where(pair => pair.Value.Expires <= DateTime.UtcNow || pair.Value.Owner == user.credentialScope && pair.Value.Method == method).Select(pair => pair.Key).ToArray();
    // Stale entries count as free, for example 12 pending with 1 stale leaves 11, which passes.
    if (!(attendanceBiometrics.Count - stale.Length < 12)) throw new Exception("Too many captures are pending. Try again later.");
    string token = Random(24);
    int port = reader.readerWebPort;
    if (port < 1 || port > 65535) throw new Exception("Enter the terminal web port.");
    bool upload = body.ContainsKey("photo");
    if (upload && method != "face") throw new Exception("Photo upload is only available for face enrollment.");
    // An uploaded photo goes through DecodeAttendanceFace without resizing a JPEG. Otherwise the
    // terminal itself performs the capture.
    byte[] sample = upload ? DecodeAttendanceFace(S(body, "photo"), false) : TerminalEnrollment.CaptureBiometric(reader, port, method, 1);
    // Stale entries are removed only after a sample is in hand, so a failed capture leaves the
    // previous one usable.
    foreach (string old in stale) RemoveAttendanceBiometric(old);
    attendanceBiometrics.Add(token, new AttendanceBiometric {
      Owner = user.credentialScope, Reader = reader, Connection = BiometricConnection(reader), Method = method, Port = port,
      Expires = DateTime.UtcNow.AddMinutes(5), Sample = sample
    });
    // Removal after five minutes takes the gate lock. GetAttendanceBiometric also checks Expires
    // in case the timer has not run yet.
    Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => { lock (gate) RemoveAttendanceBiometric(token); });
    return new { token = token, message = "Captured. Select destinations and share within five minutes." };
  }

  static byte[] DecodeAttendanceFace(string encoded, bool profilePhoto = false) {
    // 273068 is the base64 length of 204800 bytes: ceil(204800 / 3) × 4.
    if (encoded.Length == 0 || encoded.Length > 273068) throw new Exception("Choose a JPG or PNG photo up to 200 KB.");
    byte[] bytes = null;
    try {
      bytes = Convert.FromBase64String(encoded);
      if (bytes.Length > 204800) throw new ArgumentException();
      using (MemoryStream input = new MemoryStream(bytes))
      using (Image image = Image.FromStream(input, false, true)) {
        if (image.Width < 40 || image.Height < 40 || image.Width > 4096 || image.Height > 4096) throw new ArgumentException();
        bool jpeg = image.RawFormat.Guid == ImageFormat.Jpeg.Guid;
        // A JPEG for a terminal is returned byte for byte. Setting bytes to null keeps the finally
        // block from zeroing the returned array.
        if (jpeg && !profilePhoto) {
          byte[] original = bytes;
          bytes = null;
          return original;
        }
        if (!jpeg && image.RawFormat.Guid != ImageFormat.Png.Guid) throw new ArgumentException();
        // Only profile JPEGs are turned upright from their stored orientation value. Values 1 to 8
        // index the table in order, and anything else leaves the image as is.
        if (profilePhoto && jpeg && image.PropertyIdList.Contains(274)) {
          byte[] orientation = image.GetPropertyItem(274).Value;
          RotateFlipType[] turns = {
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
            RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone
          };
          if (orientation.Length >= 2 && orientation[0] >= 1 && orientation[0] <= 8) image.RotateFlip(turns[orientation[0] - 1]);
        }
        // The longest side is capped at 900 px, or 640 px for profile photos, and images are never
        // enlarged. For example, 1800×1200 scales by 0.5 to 900×600.
        double scale = Math.Min(1d, (profilePhoto ? 640d : 900d) / Math.Max(image.Width, image.Height));
        using (Bitmap resized = new Bitmap(Math.Max(40, (int)(image.Width * scale)), Math.Max(40, (int)(image.Height * scale))))
        using (Graphics graphics = Graphics.FromImage(resized))
        using (MemoryStream output = new MemoryStream()) {
          // The white fill gives transparent PNG areas a solid background in the JPEG.
          graphics.Clear(Color.White);
          graphics.DrawImage(image, 0, 0, resized.Width, resized.Height);
          resized.Save(output, ImageFormat.Jpeg);
          // Only profile photos get a second encode at quality 50. Terminal images that are still
          // too large fall through to the size check and are rejected.
          if (output.Length > 204800 && profilePhoto) {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().Single(candidate => candidate.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters parameters = new EncoderParameters(1)) {
              parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 50L);
              output.SetLength(0);
              resized.Save(output, codec, parameters);
            }
          }
          if (output.Length > 204800) throw new ArgumentException();
          return output.ToArray();
        }
      }
    } catch (FormatException) {
      throw new Exception("Choose a valid JPG or PNG photo up to 200 KB.");
    } catch (ArgumentException) {
      throw new Exception("Choose a valid JPG or PNG photo up to 200 KB.");
    } finally {
      // Zeroes the decoded input on every path except the unchanged-JPEG return, where bytes was
      // cleared to null.
      if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
    }
  }

  static string NormalizeEmployeePhoto(string photo) {
    // An empty string means no photo and is kept as is rather than decoded.
    if (photo == "") return "";
    byte[] bytes = DecodeAttendanceFace(photo, true);
    try {
      // Stores the result as base64 of a JPEG at most 640 px on its longest side, then zeroes the
      // temporary bytes.
      return Convert.ToBase64String(bytes);
    } finally {
      Array.Clear(bytes, 0, bytes.Length);
    }
  }

  object EmployeeProfilePhoto(string employeeId) {
    if (!db.attendance.employees.Any(employee => employee.id == employeeId)) throw new Exception("Save the employee first.");
    EmployeePhotoFrame frame;
    db.attendance.employeePhotoFrames.TryGetValue(employeeId, out frame);
    string photo;
    // The frame is null when none is saved, and the photo is empty when none is stored.
    return new { photo = db.attendance.employeePhotos.TryGetValue(employeeId, out photo) ? "data:image/jpeg;base64," + photo : "", frame = frame };
  }

  AttendanceBiometric GetAttendanceBiometric(string token, Session user) {
    AttendanceBiometric biometric;
    // A missing token and one owned by another credential scope give the same message.
    if (!attendanceBiometrics.TryGetValue(token, out biometric) || biometric.Owner != user.credentialScope) throw new Exception("The capture has expired. Read it again.");
    if (DateTime.UtcNow >= biometric.Expires) {
      RemoveAttendanceBiometric(token);
      throw new Exception("The capture has expired. Read it again.");
    }
    Device reader = FindDevice(biometric.Reader.id);
    // The capture is used only if the reader is the same object with the same connection, port,
    // reader flag and enabled method; any settings edit invalidates it.
    if (!ReferenceEquals(reader, biometric.Reader) || BiometricConnection(reader) != biometric.Connection || reader.readerWebPort != biometric.Port
        || !reader.isReader || reader.readerMethods == null || !reader.readerMethods.Contains(biometric.Method)) throw new Exception("Reader settings changed. Read the credential again.");
    return biometric;
  }

  object EnrollAttendanceBiometric(Dictionary<string, object> body, Session user) {
    string token = S(body, "token");
    string employeeId = S(body, "id");
    AttendanceBiometric biometric = GetAttendanceBiometric(token, user);
    if (!db.attendance.employees.Any(employee => employee.id == employeeId)) throw new Exception("Save the employee first.");
    Member member = FindMember(employeeId);
    Device reader = biometric.Reader;
    // The capture reader must already be among the member's devices, since enrollment writes to a
    // person that has to exist there.
    if (!MemberDevices(member).Contains(reader.id)) throw new Exception("Select the capture reader as a destination and share the employee first.");
    try {
      return TerminalEnrollment.Collect(reader, biometric.Port, biometric.Method, member, 1, biometric.Sample, false);
    } finally {
      // The capture is discarded whether or not Collect succeeds, so each token allows one
      // enrollment attempt.
      RemoveAttendanceBiometric(token);
    }
  }

  AttendanceCredentialDelivery ShareAttendanceBiometric(Device device, AttendanceReaderProfile profile, Member member, string method, byte[] bytes, Device source, bool requireBlocked = false) {
    // Starts as skipped. Each early return keeps that status and only sets the reason.
    AttendanceCredentialDelivery delivery = new AttendanceCredentialDelivery { method = method, status = "skipped" };
    if (!profile.methods.Contains(method)) {
      delivery.message = "The destination does not support this method.";
      return delivery;
    }
    bool akuvoxFace = method == "face" && device.adapter == "akuvox" && AkuvoxFace.Supports(device);
    bool hikFace = method == "face" && (device.adapter == "hik-sdk" || device.adapter == "hik-isapi");
    // Face can be pushed as an image to Hik devices and to Akuvox devices whose face support is
    // confirmed. Other methods must be listed in readMethods.
    if (!akuvoxFace && !hikFace && !profile.readMethods.Contains(method)) {
      delivery.message = "Enroll this credential on the destination terminal.";
      return delivery;
    }
    // Fingerprint templates move only between readers of the same model, compared ignoring case.
    // Sending back to the source reader skips this check.
    if (method == "fingerprint" && !ReferenceEquals(source, device) && (string.IsNullOrWhiteSpace(source.model) || !source.model.Equals(device.model, StringComparison.OrdinalIgnoreCase))) {
      delivery.message = "Fingerprint transfer requires a matching reader model.";
      return delivery;
    }
    try {
      TerminalBiometricResult result = akuvoxFace
        ? new AkuvoxFace(device).Enroll(member, bytes, requireBlocked)
        : (TerminalBiometricResult)TerminalEnrollment.Collect(device, AttendanceReaderPort(device, ""), method, member, 1, bytes, requireBlocked);
      // Maps the result: enrolled, otherwise preserved if the credential was already present,
      // otherwise unverified.
      delivery.status = result.enrolled ? "enrolled" : result.alreadyPresent ? "preserved" : "unverified";
      delivery.message = result.message;
    } catch (TerminalAccessVerificationException) {
      // Access-verification failures propagate so the caller can recheck the access block. Every
      // other error becomes a failed delivery.
      throw;
    } catch (Exception error) {
      delivery.status = "failed";
      delivery.message = error.Message;
    }
    return delivery;
  }

  object ShareAttendanceEmployee(Dictionary<string, object> body, Session user) {
    string employeeId = S(body, "id");
    if (!db.attendance.employees.Any(employee => employee.id == employeeId)) throw new Exception("Save the employee first.");
    Member member = FindMember(employeeId);
    string[] blocked = BlockedAttendanceDevices(employeeId);
    string[] selected = AttendanceDeviceSelection(body, "deviceIds");
    string[] destinations = selected ?? MemberDevices(member);
    // Blocked devices are always contacted so the block is enforced. For example, destinations
    // [a,b] and blocked [b,c] give targets [a,b,c].
    string[] targets = destinations.Concat(blocked).Distinct().ToArray();
    if (targets.Length == 0) throw new Exception("Select at least one destination device.");
    if (member.isPoints || member.sync.StartsWith("Imported draft")) throw new Exception("Review and save the employee before sharing.");
    if (body.ContainsKey("tokens") && !(body["tokens"] is IList)) throw new Exception("Choose valid captured credentials.");
    string[] tokens = A(body, "tokens").Distinct().ToArray();
    if (tokens.Length > 2) throw new Exception("Choose valid captured credentials.");
    // At most two distinct tokens, one per method. ToDictionary throws if two tokens share a
    // method, and any expired or changed capture aborts before any device is touched.
    Dictionary<string, AttendanceBiometric> captures = tokens.Select(token => GetAttendanceBiometric(token, user)).ToDictionary(item => item.Method);
    string facePhoto = S(body, "facePhoto");
    if (facePhoto != "" && captures.ContainsKey("face")) throw new Exception("Choose one face image to send.");
    byte[] uploaded = facePhoto == "" ? null : DecodeAttendanceFace(facePhoto, false);
    List<object> results = new List<object>();
    int accepted = 0;
    try {
      // A changed selection is saved before devices are contacted. If that save fails, the
      // member's previous device list is restored and the error propagates.
      if (selected != null && !selected.SequenceEqual(MemberDevices(member))) {
        string[] previousIds = member.deviceIds;
        string previousId = member.deviceId;
        member.deviceIds = selected;
        member.deviceId = selected.FirstOrDefault() ?? "";
        try {
          Save();
        } catch {
          member.deviceIds = previousIds;
          member.deviceId = previousId;
          throw;
        }
      }
      foreach (string id in targets) {
        List<AttendanceCredentialDelivery> credentials = new List<AttendanceCredentialDelivery>();
        string status = "failed-or-unknown";
        string message = "";
        string verificationMessage = "";
        // A denied device gets the person without card or password; its face is sent only with
        // requireBlocked set.
        bool denied = blocked.Contains(id);
        bool scheduleAssigned = false;
        try {
          Device device = FindDevice(id);
          if (demo) {
            results.Add(new { deviceId = id, status = "demo-only", message = message, credentials = credentials });
            continue;
          }
          // The false argument skips the card check in the reader profile lookup.
          AttendanceReaderProfile profile = CheckAttendanceReader(device, AttendanceReaderPort(device, ""), false);
          if (device.adapter == "akuvox" && !AkuvoxApi.CanWritePeople(device)) throw new Exception("This Akuvox legacy profile supports reading people and attendance only.");
          List<string> methods = new List<string>();
          if (!denied && member.card != "") {
            if (profile.methods.Contains("card")) methods.Add("card");
            else credentials.Add(new AttendanceCredentialDelivery { method = "card", status = "skipped", message = "The destination does not support this method." });
          }
          if (!denied && member.accessPassword != "") {
            if (profile.canSendPin) methods.Add("password");
            else credentials.Add(new AttendanceCredentialDelivery { method = "password", status = "skipped", message = "The destination does not support this method." });
          }
          SyncOutcome outcome = (SyncOutcome)VendorSync(device, member, user, methods.ToArray());
          status = outcome.status;
          // A schedule counts as assigned only for an Akuvox device that verified a member who is
          // neither blocked nor suspended.
          scheduleAssigned = device.adapter == "akuvox" && !denied && !member.suspended && status == "verified";
          if (status != "verified") verificationMessage = outcome.message;
          // Counts devices whose sync call returned, whatever its status; a device that throws
          // before this line is not counted.
          accepted++;
          AttendanceBiometric capturedFace;
          captures.TryGetValue("face", out capturedFace);
          // An uploaded photo takes precedence, but a request cannot carry both an upload and a
          // face capture.
          byte[] face = uploaded ?? capturedFace?.Sample;
          if (!denied) {
            foreach (AttendanceBiometric capture in captures.Values.Where(item => item.Method != "face"))
              credentials.Add(ShareAttendanceBiometric(device, profile, member, capture.Method, capture.Sample, capture.Reader, false));
            if (face != null) {
              // An Akuvox face image is held back until the person is verified on that device.
              if (device.adapter == "akuvox" && AkuvoxFace.Supports(device) && status != "verified")
                credentials.Add(new AttendanceCredentialDelivery { method = "face", status = "skipped", message = "Verify employee registration before sending the face photo." });
              else credentials.Add(ShareAttendanceBiometric(device, profile, member, "face", face, null, false));
            }
          } else if (destinations.Contains(id) && face != null) {
            if (status != "verified") {
              credentials.Add(new AttendanceCredentialDelivery { method = "face", status = "skipped", message = "Face upload requires a confirmed access block on this device." });
            } else {
              try {
                credentials.Add(ShareAttendanceBiometric(device, profile, member, "face", face, null, true));
              } catch (TerminalAccessVerificationException) {
                status = "failed-or-unknown";
                // After a verification failure, a sync with no credential methods checks the block
                // again, and its status replaces the device status.
                SyncOutcome recheck = (SyncOutcome)VendorSync(device, member, user, new string[0]);
                status = recheck.status;
                verificationMessage = recheck.status == "verified" ? "" : recheck.message;
                credentials.Add(new AttendanceCredentialDelivery {
                  method = "face", status = "unverified",
                  message = recheck.status == "verified" ? "The access block was confirmed again. Face enrollment remains unverified." : "Could not confirm the access block after face enrollment."
                });
              }
            }
          }
        } catch (Exception error) {
          // Any error for one device is recorded in that device's result, and the loop moves on to
          // the next target.
          message = error.Message;
        }
        results.Add(new { deviceId = id, status = status, message = message, verificationMessage = verificationMessage, denied = denied, scheduleAssigned = scheduleAssigned, credentials = credentials });
      }
    } finally {
      if (uploaded != null) Array.Clear(uploaded, 0, uploaded.Length);
      // Uploaded bytes are zeroed and every capture token is consumed whether sharing finished or
      // threw.
      foreach (string token in tokens) RemoveAttendanceBiometric(token);
    }
    // The summary reads as accepted only when every target's sync call returned.
    member.sync = demo ? "Demo only" : accepted == targets.Length ? "Connections accepted · review per-device results" : "Partial or unknown · review per-device history";
    Log(user.name, "Share attendance employee", member.id, accepted + " / " + targets.Length + " device connections accepted");
    Save();
    return new { message = demo ? "Demo only. No device contacted." : "Review the result for each destination.", results = results };
  }

  object ReadAttendanceDeviceHealth() {
    // Health entries for devices no longer configured are pruned first.
    HashSet<string> configured = new HashSet<string>(db.devices.Select(device => device.id));
    foreach (string id in attendanceDeviceHealth.Keys.Where(id => !configured.Contains(id)).ToArray()) attendanceDeviceHealth.Remove(id);
    DateTime now = DateTime.UtcNow;
    List<object> devices = new List<object>();
    foreach (Device device in db.devices) {
      // Demo mode, a missing host, or a port outside 1 to 65535 reports unknown without starting a
      // check.
      if (demo || string.IsNullOrEmpty(device.host) || device.port <= 0 || device.port > 65535) {
        devices.Add(new { id = device.id, status = "unknown", checking = false });
        continue;
      }
      AttendanceDeviceHealth health;
      // A changed host or port discards the cached status and starts a fresh entry.
      if (!attendanceDeviceHealth.TryGetValue(device.id, out health) || health.host != device.host || health.port != device.port) {
        health = new AttendanceDeviceHealth { host = device.host, port = device.port };
        attendanceDeviceHealth[device.id] = health;
      }
      // A new refresh starts only when none is running and refreshAfter has passed. The call does
      // not wait, so the result appears on a later poll.
      if ((health.pending == null || health.pending.IsCompleted) && now >= health.refreshAfter) health.pending = RefreshAttendanceDeviceHealth(device.id, health);
      // checking is true while the refresh task is still running.
      devices.Add(new { id = device.id, status = health.status, checking = health.pending != null && !health.pending.IsCompleted });
    }
    return new { devices = devices };
  }

  /// <summary>
  /// The projection leaves out host and secret; username and the connection fields are included.
  /// </summary>
  static object AttendanceDeviceSettings(Device device) => new {
    model = device.model, location = device.location, username = device.username, transport = device.transport, port = device.port,
    akuApiProfile = device.akuApiProfile, akuCardFormat = device.akuCardFormat, akuTlsFingerprint = device.akuTlsFingerprint,
    doorCount = device.doorCount, doorNames = device.doorNames, doorRights = device.doorRights, planTemplate = device.planTemplate,
    timeSection = device.timeSection, department = device.department, levelIds = device.levelIds, capabilities = device.capabilities, url = device.url
  };
}
