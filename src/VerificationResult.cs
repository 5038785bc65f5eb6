/// <summary>
/// Holds a verification outcome: match and support flags, differing fields, and a fixed description
/// of the checked scope.
/// </summary>
internal class VerificationResult {
  public string[] differences = new string[0];
  public string scope = "ID, name, card, validity, suspension and configured door rights. Biometric enrollment and physical access are not verified.";
  public bool supported = true;
  public bool matched = false;
}
