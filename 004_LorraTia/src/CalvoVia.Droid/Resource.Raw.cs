#pragma warning disable 1591

namespace CalvoVia.Droid
{
	public partial class Resource
	{
		// The sounds under Resources/raw, one id each, as the Android build numbers them.
		public partial class Raw
		{
			// aapt resource value: 0x7f120000
			public const int alert1 = 2131886080;
			// aapt resource value: 0x7f120001
			public const int alert2 = 2131886081;
			// aapt resource value: 0x7f120002
			public const int alert3 = 2131886082;
			// aapt resource value: 0x7f120003
			public const int alert4 = 2131886083;
			// aapt resource value: 0x7f120004
			public const int alert5 = 2131886084;
			// aapt resource value: 0x7f120005
			public const int alert6 = 2131886085;
			// aapt resource value: 0x7f120006
			public const int barcodemismatch = 2131886086;
			// aapt resource value: 0x7f120007
			public const int deallocatejob = 2131886087;
			// aapt resource value: 0x7f120008
			public const int deletejob = 2131886088;
			// aapt resource value: 0x7f120009
			public const int newjob = 2131886089;
			// aapt resource value: 0x7f12000a
			public const int newjob2 = 2131886090;
			// aapt resource value: 0x7f12000b
			public const int newmessage = 2131886091;
			// aapt resource value: 0x7f12000c
			public const int scandelete = 2131886092;
			// aapt resource value: 0x7f12000d
			public const int scanedit = 2131886093;
			// aapt resource value: 0x7f12000e
			public const int scanfail = 2131886094;
			// aapt resource value: 0x7f12000f
			public const int scanok = 2131886095;
			// aapt resource value: 0x7f120010
			public const int start = 2131886096;
			// aapt resource value: 0x7f120011
			public const int updatedjob = 2131886097;

			/// <summary>
			/// Runs once before Raw is first used. It has the Android runtime update resource ids
			/// to the values of the built app.
			/// </summary>
			static Raw()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			/// <summary>
			/// Raw only holds constants; the private constructor stops instances.
			/// </summary>
			private Raw()
			{
			}
		}
	}
}
#pragma warning restore 1591
