using System;

namespace WPFClient.Data
{
    /// <summary>
    /// One stored hub connection: the hub URL, the access and refresh tokens, the proxy user and
    /// password, a flag and the access token's expiry. The stored form is these fields by name.
    /// </summary>
    [Serializable]
    public sealed class ConnectionData
    {
        private string firstText;
        private string secondText;
        private string thirdText;
        private string fourthText;
        private string fifthText;
        private bool flag;
        private DateTime? timestamp;

        public Guid ConnectionID { get; set; }
        public string ConnectionName { get; set; }

        public string GetHubURL() { return this.firstText; }
        public void SetHubURL(string value) { this.firstText = value; }
        public string GetAccessToken() { return this.secondText; }
        public void SetAccessToken(string value) { this.secondText = value; }
        public string GetRefreshToken() { return this.thirdText; }
        public void SetRefreshToken(string value) { this.thirdText = value; }
        public string GetProxyUsername() { return this.fourthText; }
        public void SetProxyUsername(string value) { this.fourthText = value; }
        public string GetProxyPassword() { return this.fifthText; }
        public void SetProxyPassword(string value) { this.fifthText = value; }
        public bool GetFlag() { return this.flag; }
        public void SetFlag(bool value) { this.flag = value; }
        public DateTime? GetAccessTokenValidTo() { return this.timestamp; }
        public void SetAccessTokenValidTo(DateTime? value) { this.timestamp = value; }
    }
}
