/*
 * Five UlogType values: four severities and a forced OS restart.
 */
namespace UpdateLib {
	public enum UlogType {
		INFO,
		WARNING,
		ERROR,
		CRITICAL,
		FORCEOSRESTART
	}
}
