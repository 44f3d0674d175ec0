using System;

namespace WPFClient.Data
{
    /// <summary>
    /// One stored hub connection: the hub URL (first text), the access and refresh tokens (second
    /// and third), the proxy user and password (fourth and fifth), a flag and the access token's
    /// expiry (timestamp).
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

        public string GetFirstText() { return this.firstText; }
        public void SetFirstText(string value) { this.firstText = value; }
        public string GetSecondText() { return this.secondText; }
        public void SetSecondText(string value) { this.secondText = value; }
        public string GetThirdText() { return this.thirdText; }
        public void SetThirdText(string value) { this.thirdText = value; }
        public string GetFourthText() { return this.fourthText; }
        public void SetFourthText(string value) { this.fourthText = value; }
        public string GetFifthText() { return this.fifthText; }
        public void SetFifthText(string value) { this.fifthText = value; }
        public bool GetFlag() { return this.flag; }
        public void SetFlag(bool value) { this.flag = value; }
        public DateTime? GetTimestamp() { return this.timestamp; }
        public void SetTimestamp(DateTime? value) { this.timestamp = value; }
    }
}
