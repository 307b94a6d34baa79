namespace FENDANIX {
  /// <summary>When a notice may act: once per id, and a notice that closes the game not when it is older than the last play attempt.</summary>
  public static class NoticeGate {
    public static bool Acts(NoticeInfo n, string doneId, long lastPlayMs) {
      if (n == null || n.Id == "" || n.Id == doneId) return false;
      // An At of zero or less means there is no timestamp, so the notice acts.
      return !n.CloseGame || n.At <= 0 || n.At > lastPlayMs;
    }
  }
}
