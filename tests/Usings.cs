global using Assets.modules.code_events.Events;
global using com.beltelor.LORVARELLib.Extensions;
global using Example;
global using UnityEngine;
global using UnityEngine.SceneManagement;
global using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
