/*
 * Holds what every bet line shares: the sequence number stored by CreateIPATBetString, a price,
 * and success only when the server's code is exactly "000".
 */
namespace GalroVex.IPAT
{
    public abstract class IPATBetDataBase
    {
        protected int renban;

        public abstract int TotalAmount { get; }

        public bool IsSucceeded { get; private set; }

        public abstract string CreateIPATBetString(int renban);

        public void SetResult(string result)
        {
            IsSucceeded = result == "000";
        }
    }
}
