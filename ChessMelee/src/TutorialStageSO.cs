/*
 * Unity asset holding one tutorial level's id, two enemy-action display flags and its ordered step
 * list.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewTutorialStage", menuName = "Tutorial/Stage Steps")]
public class TutorialStageSO : ScriptableObject
{
    public int levelId;
    [Header("整关展示策略")]
    public bool requireEnemyActionConfirmation;
    public bool revealEnemyActions;
    public List<TutorialStep> steps;
}
