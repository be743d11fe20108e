using System;
using System.Text;

namespace lorbeLor
{
    /// <summary>
    /// Makes a key of KeyChars characters, each drawn at random from KeyLetters and KeyNumbers.
    /// </summary>
    class KeyGenerator
    {
        private static readonly Random random = new Random();

        public string KeyLetters { get; set; }
        public string KeyNumbers { get; set; }
        public int KeyChars { get; set; }

        public string GeneratenNumeric()
        {
            string characters = KeyLetters + KeyNumbers;
            StringBuilder key = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < KeyChars; i++)
                {
                    key.Append(characters[random.Next(characters.Length)]);
                }
            }
            return key.ToString();
        }
    }
}
