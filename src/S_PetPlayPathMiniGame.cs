/*
 * Runs a Play activity as a path-following minigame on the platform. Each frame it rebinds to the
 * current pet logic, listens for Play requests, and builds a random path. It then moves a phase
 * machine through LeadIn, Walking and AwaitEndpoint, advancing the lit trail one cell per step
 * interval while the player stays inside it. Rounds chain from the previous path's end until a
 * randomly drawn count is reached, and the result goes back through TryCompleteActivity. StopLocal
 * resets the shared phase, ids, trail and objective text, and it runs before any result is
 * reported.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Minigame baked into a platform. After mandatory lead-in
/// grace, the random visible path must be followed continuously. Leaving the
/// path without returning before the interruption grace fails the request.
/// </summary>
[DisallowMultipleComponent][RequireComponent(typeof(S_PlatformLogic))]
public sealed class S_PetPlayPathMiniGame : MonoBehaviour
{
 /// <summary>
 /// Compared with both the request's mini-game name and the logic's ActiveMiniGameId; an empty
 /// value matches any Play request.
 /// </summary>
 [Tooltip("Empty: handles any Play activity. Set an ID to reserve other Play minigames for other components.")]
 [SerializeField] string miniGameId="";
 [Header("References (automatic when empty)")][SerializeField] PetController petController;[SerializeField] S_PlatformLogic platformLogic;
 /// <summary>
 /// OnValidate keeps maximum at or above minimum, and the draw includes the maximum, so 2 and 3
 /// give either 2 or 3 rounds.
 /// </summary>
 [Header("Paths to complete")][SerializeField,Min(1)] int minimumPaths=2;[SerializeField,Min(1)] int maximumPaths=3;
 [Header("Runtime progress")][SerializeField] Phase phase;[SerializeField] int completedPaths,requiredPaths;
 [Tooltip("Preparacion inicial sin riesgo de perder. El camino no avanza hasta que te coloques en la luz.")]
 [SerializeField,Min(0)] float initialGraceTime=2f;[SerializeField,Min(0)] float initialAlignmentTime=.35f;
 [Tooltip("Tolera una salida breve del camino antes de considerarla un fallo.")]
 [SerializeField,Min(0)] float offPathGraceTime=.35f;
 /// <summary>
 /// The reach radius is compared squared on the horizontal plane only, so a radius of 0.8 accepts a
 /// squared distance of 0.64 or less.
 /// </summary>
 [SerializeField,Min(.1f)] float endpointGraceTime=3f,endpointReachRadius=.8f;
 readonly List<Vector2Int> trail=new();
 /// <summary>
 /// observed is the subscribed logic and activityLogic owns the running activity. handledLogic and
 /// handledId remember the last started activity, so an id that is still active is not restarted
 /// after it ends locally unless a new request event sets pendingId to it.
 /// </summary>
 PetLogic observed,activityLogic,handledLogic;int handledId,activityId,pendingId;float timer,alignmentElapsed,outsideElapsed;
 List<Vector2Int> path;int pathStep;S_FirstPersonController objectivePlayer;string objectiveText;
 public bool IsRunning=>phase==Phase.LeadIn||phase==Phase.Walking||phase==Phase.AwaitEndpoint;
 public int CompletedPaths=>completedPaths;
 public int RequiredPaths=>requiredPaths;
 public int ActivityId=>activityId;
 public IReadOnlyList<Vector2Int> CurrentPath=>path;
 public int CurrentPathStep=>pathStep;
 public bool IsPreparing=>phase==Phase.LeadIn;
 public float PreparationTimeRemaining=>IsPreparing?Mathf.Max(0,timer):0;
 void Awake(){if(!platformLogic)platformLogic=GetComponent<S_PlatformLogic>();}
 void OnValidate(){minimumPaths=Mathf.Max(1,minimumPaths);maximumPaths=Mathf.Max(minimumPaths,maximumPaths);}
 void OnEnable(){BindLogic();}
 void OnDisable(){
  // The id and owner are captured before StopLocal clears them. pendingId also lets a request that
  // has not started yet be cancelled.
  var id=activityId!=0?activityId:pendingId;var owner=activityLogic??observed;StopLocal();Unsubscribe();
  if(Application.isPlaying&&id!=0&&petController&&petController.Logic==owner)petController.TryCompleteActivity(id,PetLogic.ActivityResult.Cancelled);
 }
 void Update(){BindLogic();TickMiniGame(Time.deltaTime);}
 void BindLogic(){
  if(!petController)petController=PetController.instance;var next=petController&&petController.isActiveAndEnabled?petController.Logic:null;
  // Ids only mean something for one logic, so switching logic stops any run and forgets the
  // handled id.
  if(next==observed)return;StopLocal();Unsubscribe();observed=next;handledLogic=null;handledId=0;
  if(observed==null)return;
  observed.ActivityRequested+=OnActivityRequested;
  observed.ActivityCancellationRequested+=OnActivityCancelled;observed.StateChanged+=OnStateChanged;
 }
 void Unsubscribe(){
  if(observed==null)return;
  observed.ActivityRequested-=OnActivityRequested;observed.ActivityCancellationRequested-=OnActivityCancelled;
  observed.StateChanged-=OnStateChanged;observed=null;
 }
 bool IsPlayRequest()=>observed!=null&&observed.CurrentState==PetLogic.State.InActivity
  &&observed.ActiveAction==PetLogic.CareAction.Play&&observed.ActiveActivityId.HasValue
  &&(string.IsNullOrEmpty(miniGameId)||observed.ActiveMiniGameId==miniGameId);
 void OnActivityRequested(int id,PetLogic.Need n,PetLogic.CareAction a,string idName){if(a==PetLogic.CareAction.Play&&(string.IsNullOrEmpty(miniGameId)||miniGameId==idName))pendingId=id;}
 void OnActivityCancelled(int id){if(id==activityId||id==pendingId)StopLocal();}
 void OnStateChanged(PetLogic.State state){
  // Failure feedback keeps playing while the pet stays Angry; any other state change ends it.
  if(phase==Phase.FailureFeedback&&state==PetLogic.State.Angry)return;
  if(phase==Phase.FailureFeedback||(IsRunning&&!MatchesActiveRequest()))StopLocal();
  if(state!=PetLogic.State.InActivity)pendingId=0;
 }
 bool MatchesActiveRequest()=>observed==activityLogic&&IsPlayRequest()&&observed.ActiveActivityId==activityId;
 void TickMiniGame(float deltaTime){
  if(!petController||observed==null)return;
  var player=S_FirstPersonController.instance;
  if(player!=null&&player.IsDead){StopLocal();return;}
  if(phase==Phase.FailureFeedback&&observed.CurrentState!=PetLogic.State.Angry)StopLocal();
  if(IsRunning&&!MatchesActiveRequest())StopLocal();
  if(petController.Paused||petController.SimulationSpeed<=0)return;
  // A Play request starts when it was just announced or differs from the last handled one, which
  // keeps a finished activity from restarting.
  if(phase==Phase.Idle&&IsPlayRequest()){int next=observed.ActiveActivityId.Value;if(pendingId==next||handledLogic!=observed||handledId!=next){BeginActivity(next);return;}}
  // Elapsed time is scaled by simulation speed, and negative frame times are treated as zero.
  float delta=Mathf.Max(0,deltaTime)*petController.SimulationSpeed;
  if(phase==Phase.FailureFeedback){timer-=delta;if(timer<=0)StopLocal();return;}
  if(!IsRunning)return;
  // Losing the player, platform or grid cancels the activity rather than failing it.
  if(player==null||!platformLogic||!platformLogic.isActiveAndEnabled||S_PlatformGridController.Instance==null){Finish(PetLogic.ActivityResult.Cancelled);return;}
  bool inside=platformLogic.IsPlayerInsideWalkingTrail();
  if(phase==Phase.LeadIn){
   // The grace timer and the alignment time must both be satisfied. With 2 s grace and 0.35 s
   // alignment, a player inside from 1.8 s starts walking at 2.15 s, because alignment still needs
   // 0.15 s when grace expires.
   timer=Mathf.Max(0,timer-delta);alignmentElapsed=inside?alignmentElapsed+delta:0;
   if(inside&&timer<=0&&alignmentElapsed>=Mathf.Max(0,initialAlignmentTime)){phase=Phase.Walking;timer=platformLogic.WalkingStepInterval;outsideElapsed=0;ShowObjective();}
   return;
  }
  if(!inside){
   ShowObjective(true);
   // Time off the path accumulates until it reaches the grace. The return above skips the step
   // timer, so the trail does not advance while the player is off the path.
   outsideElapsed+=delta;if(outsideElapsed>=Mathf.Max(0,offPathGraceTime))Finish(PetLogic.ActivityResult.Failure);
   return;
  }
  outsideElapsed=0;ShowObjective();timer-=delta;
  if(phase==Phase.AwaitEndpoint){
   Vector3 end=platformLogic.GetWalkingCellPosition(path[path.Count-1]);
   Vector3 d=player.transform.position-end;d.y=0;
   if(d.sqrMagnitude<=endpointReachRadius*endpointReachRadius){
    completedPaths++;
    // Each later round starts at the last cell of the previous path and skips the lead-in.
    if(completedPaths>=requiredPaths)Finish(PetLogic.ActivityResult.Success);
    else if(!BeginPath(path[path.Count-1],false))Finish(PetLogic.ActivityResult.Cancelled);
   }else if(timer<=0)Finish(PetLogic.ActivityResult.Failure);
   return;
  }
  if(timer>0)return;
  // Each expired interval reveals the next cell; the count passed is the number of cells reached
  // so far.
  pathStep++;PushTrail(path[pathStep]);platformLogic.ApplyContinuousWalkingTrail(trail,path,pathStep+1);
  // Reaching the last cell starts the endpoint timer, which is never shorter than 0.1 s.
  if(pathStep==path.Count-1){phase=Phase.AwaitEndpoint;timer=Mathf.Max(.1f,endpointGraceTime);ShowObjective();}
  else{phase=Phase.Walking;timer=platformLogic.WalkingStepInterval;}
 }
 void BeginActivity(int id){
  pendingId=0;activityId=id;activityLogic=observed;handledLogic=observed;handledId=id;
  // Random.Range with ints excludes its upper bound, so +1 makes maximumPaths reachable.
  completedPaths=0;requiredPaths=Random.Range(Mathf.Max(1,minimumPaths),Mathf.Max(minimumPaths,maximumPaths)+1);
  trail.Clear();objectivePlayer=S_FirstPersonController.instance;
  if(platformLogic)platformLogic.StopTestRoutine();
  // If no first path can be made, the request is cancelled.
  if(!BeginPath(null,true)){Debug.LogWarning("No se puede iniciar Jugar: se necesita un jugador dentro de la matriz y un path de al menos dos casillas.",this);Finish(PetLogic.ActivityResult.Cancelled);}
 }
 bool BeginPath(Vector2Int? start,bool first){
  if(!platformLogic||!platformLogic.isActiveAndEnabled||!platformLogic.TryCreatePlayPath(start,out path))return false;
  pathStep=0;PushTrail(path[0]);platformLogic.ApplyContinuousWalkingTrail(trail,path,1);
  phase=first?Phase.LeadIn:Phase.Walking;timer=first?Mathf.Max(0,initialGraceTime):platformLogic.WalkingStepInterval;
  alignmentElapsed=0;outsideElapsed=0;ShowObjective();return true;
 }
 void ShowObjective(bool offPath=false){
  if(!objectivePlayer||!IsRunning)return;
  string direction=offPath?"Return to the lit path":phase==Phase.LeadIn?"Step onto the lit platform":phase==Phase.AwaitEndpoint?"Reach the final platform":"Follow the lit path";
  // Caching the last text avoids resending an identical objective every frame.
  string text=$"{direction}\nRound {completedPaths+1} / {requiredPaths}";if(text==objectiveText)return;objectiveText=text;objectivePlayer.SetObjectiveText(text);
 }
 /// <summary>
 /// Consecutive duplicates are skipped, so a round's starting cell equal to the previous end is
 /// stored once.
 /// </summary>
 void PushTrail(Vector2Int cell){if(trail.Count==0||trail[^1]!=cell)trail.Add(cell);}
 void Finish(PetLogic.ActivityResult result){
  int id=activityId;var owner=activityLogic;StopLocal();
  // Feedback is shown only if the logic is unchanged and it accepted the result.
  if(petController==null||petController.Logic!=owner||!petController.TryCompleteActivity(id,result))return;
  // The phase is set after StopLocal has reset it, so the alarm survives the reset and is timed
  // down in TickMiniGame.
  if(result==PetLogic.ActivityResult.Failure&&owner.CurrentState==PetLogic.State.Angry&&platformLogic!=null&&platformLogic.PathFailureAlarmDuration>0)
  {phase=Phase.FailureFeedback;timer=platformLogic.PathFailureAlarmDuration;platformLogic.ShowPlayPathFailure();}
 }
 void StopLocal(){
  if(objectivePlayer!=null)objectivePlayer.SetObjectiveText(null);
  objectivePlayer=null;objectiveText=null;
  // Any non-Idle phase counts here, so ending a normal run also stops the platform's path
  // feedback.
  bool hadFailureFeedback=phase!=Phase.Idle;phase=Phase.Idle;activityId=0;pendingId=0;activityLogic=null;trail.Clear();
  if(hadFailureFeedback&&platformLogic!=null)platformLogic.StopPlayPathFeedback();
 }
 enum Phase{Idle,LeadIn,Walking,AwaitEndpoint,FailureFeedback}
}
