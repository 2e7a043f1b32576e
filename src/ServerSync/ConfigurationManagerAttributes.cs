/*
 * Settings-manager hint whose ReadOnly flag defaults to false.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly]
	public bool? ReadOnly = false;
}
