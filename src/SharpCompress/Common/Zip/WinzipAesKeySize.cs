namespace SharpCompress.Common.Zip {
	/// <summary>
	/// Values 1 to 3 match the WinZip AES strength codes, so they must stay fixed.
	/// </summary>
	internal enum WinzipAesKeySize {
		/// <summary>
		/// both Key and Salt are 128 bit (16 byte) and the MAC is 160 bit (20 byte) (salt size == Key size)
		/// </summary>
		KeySize128 = 0x01,
		/// <summary>
		/// both Key and Salt are 192 bit (24 byte) and the MAC is 160 bit (20 byte) (salt size == Key size)
		/// </summary>
		KeySize192 = 0x02,
		/// <summary>
		/// both Key and Salt are 256 bit (32 byte) and the MAC is 160 bit (20 byte) (salt size == Key size)
		/// </summary>
		KeySize256 = 0x03,
	}
}
