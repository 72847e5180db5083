namespace SolleRia;

/// <summary>Kết quả một lần gọi mạng.</summary>
public enum LoiMang { Ok, BiChan, HetGio, TuChoi, KhongMang }

/// <summary>Khoá công khai phát hành. Chỉ PUBLIC — server giữ private.</summary>
public static class KhoaPhatHanh
{
    /// <summary>
    /// PEM-encoded public key used to check releases; the private half is not in this code.
    /// </summary>
    public const string CongKhai =
        "-----BEGIN PUBLIC KEY-----\n"
      + "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApriibMuvfJgKgm2Okf1T\n"
      + "NJK5Y+37m0WSPioYGQIwtSsDXZJS6uS8+ctlCVG/iRc1cpScTSF/+x3e4/RIZ4fE\n"
      + "jNy+PQyZWQAvceJeN45Qq05OJ433uJVWpcbiQXT9MOAeFLGKnRsxzLwSPFZhUShV\n"
      + "zWZYPmb8x92N1zzuO7FznjLA5hPSqxQHF50dcGyISpnfZvpajJRB+z9NTpPo1Fxk\n"
      + "u7eUVxUZWiaLr0AKjcaopsmjOqhle3Y/lm61cNtpQ4ZJ2mRCOfVy8s/kbbimeq69\n"
      + "2Efl2miPPglt18w93z7YWN7d3ortz4TU089oxQMHDtcx1jrAvIg1/fKMuq5XX3px\n"
      + "LI8HDG5fLJ1R+QWIq4KyvgqdpIkKM6QCyMgWZl14i7iA9edMgdNJ7Gaj+wIToIxw\n"
      + "mhNHn+rxiJJ7jNJoAIonQ27JD9wC+mLAPMTA3X/4QLBxnMMuCQClls4fWNl4NOQD\n"
      + "U5xledgsCecIOAmdcA8KnacRbrVADl/EiIE1PO0zjq7JAgMBAAE=\n"
      + "-----END PUBLIC KEY-----";
}

/// <summary>Mức độ tải bản cập nhật.</summary>
public enum CheDoTai { Cai, SuaKy, SuaNhanh }
