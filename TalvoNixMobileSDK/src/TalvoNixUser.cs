/*
 * Id is fixed; UserAuthToken stays writable and is read anew for each authenticated post.
 */
namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixUser
    {
        public string Id { get; }
        public string UserAuthToken { get; set; }

        public TalvoNixUser(string id, string userAuthToken)
        {
            Id = id;
            UserAuthToken = userAuthToken;
        }
    }
}
