/*
 * Holds a sampling device together with the callback to run when its value completes.
 */
namespace Calsaria {
	internal class WelroNiaSamplingValue {
		public WelroNiaDevice cSamplingDevice;
		public ValueCompleted pValueCompleted;
		public WelroNiaSamplingValue(WelroNiaDevice cSamplingDevice,
					ValueCompleted pValueCompleted) {
			this.cSamplingDevice = cSamplingDevice;
			this.pValueCompleted = pValueCompleted; // Can be null !
		}
	}
}
