namespace ChamCong.InterfaceHub
{
    /// <summary>
    /// One user as the attendance program syncs it with a terminal: card, face and the fields the
    /// terminal stores.
    /// </summary>
    public class UserData
    {
        public string Pin { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public string Group { get; set; }

        public string CardNo { get; set; }

        public string Face { get; set; }

        public int Length { get; set; }
    }
}
