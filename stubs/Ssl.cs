// Stand-in for the licence-key validator SubSystems.SSL.Ssl, which no registry serves.
// It refuses every key.
namespace SubSystems.SSL {
	public class Ssl {
		public static bool SslLicValid(string key, ref int yymm)
		{
			return (false);
		}
	}
}
