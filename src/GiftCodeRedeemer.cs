/*
 * Plain data types: the reply from one redeem call, whose defaults describe an unsent, unavailable
 * attempt, and the result of parsing a code list.
 */
namespace DravaLia
{
    internal sealed class GiftCodeReply
    {
        public bool Sent { get; set; }
        public string Status { get; set; } = "unavailable";
        public string Message { get; set; } = "Chưa nhập giftcode.";
    }

    internal sealed class GiftCodeListParse
    {
        public List<string> Codes { get; } = [];
        public List<string> Errors { get; } = [];
        public int DuplicateCount { get; set; }
        public bool IsValid => Errors.Count == 0;
    }

}
