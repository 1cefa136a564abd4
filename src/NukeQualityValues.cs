namespace BDNukes
{
	/// <summary>
	/// Every knob <see cref="NukeQuality"/> sets, plus the Custom ones.  Kept as one flat
	/// bag of values so the settings window can edit <b>Custom</b> quality one slider at a
	/// time - start from whichever preset is selected, change one thing, and you are in
	/// <b>Custom</b> from then on.
	/// </summary>
	internal class NukeQualityValues
	{
		public float particleDensity = 1f;
		public float textureScale = 1f;
		public bool capDetail = true;
		public bool stemCollars = true;
		public bool condensationRings = true;
		public bool wilsonCloud = true;
		public bool artificialAurora = true;
		public bool falloutCloud = true;
		public bool lightning = true;
		public bool scorchMarks = true;
		public bool lingeringFires = true;
		public bool lightShadows = false;
		public float lodStrength = 0.5f;
		public int maxParticles = 9000;

		/// <summary>
		/// All fields are value types, so this shallow copy is fully independent of the source.
		/// </summary>
		public NukeQualityValues Clone()
		{
			return (NukeQualityValues)MemberwiseClone();
		}

		/// <summary>
		/// Builds a new object on every call, so a caller may change the result without changing
		/// the preset.
		/// </summary>
		public static NukeQualityValues Preset(NukeQuality q)
		{
			switch (q)
			{
				case NukeQuality.Low:
				{
					// Cheap texture, thinned bursts and no extras.
					return new NukeQualityValues
					{
						particleDensity = 0.35f,
						textureScale = 0.5f,
						capDetail = false,
						stemCollars = false,
						condensationRings = false,
						wilsonCloud = false,
						artificialAurora = false,
						falloutCloud = false,
						lightning = false,
						scorchMarks = false,
						lingeringFires = false,
						lightShadows = false,
						lodStrength = 1f,
						maxParticles = 2500,
					};
				}
				case NukeQuality.Medium:
				{
					return new NukeQualityValues
					{
						particleDensity = 0.65f,
						textureScale = 1f,
						capDetail = true,
						stemCollars = true,
						condensationRings = true,
						wilsonCloud = true,
						artificialAurora = true,
						falloutCloud = true,
						lightning = false,
						scorchMarks = true,
						lingeringFires = true,
						lightShadows = false,
						lodStrength = 0.75f,
						maxParticles = 5000,
					};
				}
				case NukeQuality.High:
				{
					return new NukeQualityValues();
				}
				// Ultra doubles the texture scale and raises the particle cap to 20000, against
				// High's 9000.
				case NukeQuality.Ultra:
				{
					return new NukeQualityValues
					{
						particleDensity = 1.6f,
						textureScale = 2f,
						capDetail = true,
						stemCollars = true,
						condensationRings = true,
						wilsonCloud = true,
						artificialAurora = true,
						falloutCloud = true,
						lightning = true,
						scorchMarks = true,
						lingeringFires = true,
						lightShadows = true,
						lodStrength = 0.35f,
						maxParticles = 20000,
					};
				}
				default:
				{
					return new NukeQualityValues();  // Custom starts from High.
				}
			}
		}
	}
}
