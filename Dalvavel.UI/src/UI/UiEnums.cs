namespace Dalvavel.UI;

/// <summary>카드 꽂힘 흐름의 단계. 0 = 아무 일도 없음.</summary>
public enum Stage { Idle, Checking, Error }

/// <summary>지니 업데이터의 끝 창 — 찾음 / 창은 있으나 아직 / 창이 없음.</summary>
public enum DoneState { NotYet, Done, NoWindow }
