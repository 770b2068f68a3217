/*
 * Controller contract: an activity test, plus updates for active and inactive BodyBuilders.
 */
using UnityEngine;

public interface IBodyBuilderController
{
	bool FWantsActive(BodyBuilder bb);

	void UpdateActive(BodyBuilder bb);

	void UpdateInactive(BodyBuilder bb);
}
