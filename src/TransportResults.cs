using System.Collections.Generic;

namespace FENDANIX {
  public class ApiResult { public bool Ok; public int Status; public string Error = ""; public Dictionary<string, object> Json; public int AuthEpoch; public bool Dropped; }
  public class SignInResult {
    public StatusInfo Status;
    public string Error;
  }
}
