/*
 * Runs one queued content request at a time through a PEAK run. The request either exports a
 * catalog of native content with item icons or renders a preview image of one map occurrence. A
 * single Current work object records the phase, and each transition replaces it with the next
 * phase object carrying the same Claim; callbacks that find some other object in Current return or
 * throw. BeginStartup claims request.json, ConfigurationCaptured picks Export or Preview, run and
 * render hooks advance the phase, and Tick polls for cancellation and drives icon readbacks. Every
 * ending goes through Finish, which stages files in a pending directory and then moves it to its
 * final name.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using System.Reflection;

namespace JALLETIX.Library;

internal static class NativeContentTools
{
  /// <summary>
  /// Writes no byte-order mark and throws on invalid text, so PublishJson's size check and the
  /// bytes it writes come from the same strict encoding.
  /// </summary>
  static readonly UTF8Encoding StrictUtf8 = new(false, true);

  /// <summary>
  /// Default ImageAbsence for recorded entries that get no image.
  /// </summary>
  internal const string ThumbnailAbsence = "Thumbnails are unavailable for this content.";
  /// <summary>
  /// The only active work, or null when no request is claimed. Ownership checks compare either the
  /// exact phase object or its Claim or Ticket by reference.
  /// </summary>
  static Work Current;

  static string ToolDirectory =>
    Path.Combine(Paths.PluginPath, "JALLETIX_ContentTools");

  /// <summary>
  /// True only in the Export phase itself; once icons are pending or being read back, Current is a
  /// different type and this is false.
  /// </summary>
  internal static bool ExportRequested => Current is Export;
  /// <summary>
  /// Only the Export and Preview phases expose a configuration; every other phase yields null.
  /// </summary>
  internal static ResolvedRunConfiguration StartupConfiguration =>
    (Current as Export)?.Configuration ?? (Current as Preview)?.Configuration;

  /// <summary>
  /// Startup code can hold this ticket across callbacks and use Owns to tell whether its claim is
  /// still the active one after an earlier claim was finished.
  /// </summary>
  internal static StartupTicket CaptureStartupTicket() => Current?.Claim.Ticket;
  internal static bool Owns(StartupTicket Ticket) => ReferenceEquals(Ticket, Current?.Claim.Ticket);

  /// <summary>
  /// Returns null when there is no request, or for a Thumbnail request, whose run configuration is
  /// left to the game. Otherwise it returns the configuration decoded from the request, with the
  /// request's seed. A failure before the claim only releases the request file; a failure after it
  /// publishes a Cancelled or Rejected result through Finish and then rethrows.
  /// </summary>
  internal static ResolvedRunConfiguration BeginStartup(
    int Ascent,
    byte[] SerializedRunSettings,
    out StartupTicket Ticket)
  {
    Ticket = null;
    var Request = Path.Combine(ToolDirectory, "request.json");
    // No request file means a normal run with no tool involvement.
    if (!File.Exists(Request)) return null;
    if (Current != null) throw new InvalidOperationException("A native content request already owns this startup.");

    NativeContentRequestFile RequestFile;
    // The file can vanish between the existence check and opening it; these two error codes are
    // treated like having no request.
    try { RequestFile = NativeContentRequestFile.Open(Request, false); }
    catch (IOException Exception) when ((Exception.HResult & 0xffff) is 2 or 3) { return null; }

    Claim ClaimedRequest = null;
    try
    {
      var Submitted = NativeContentArtifact.Parse<NativeContentRequest>(RequestFile.ReadText());
      NativeContentArtifact.RequireRequest(Submitted);
      // A finished directory or a leftover .pending directory would collide with publication, so
      // the request is refused before it is claimed, and these throws publish no result.
      if (Directory.Exists(Path.Combine(ToolDirectory, Submitted.Id)))
        throw new InvalidOperationException("The native content request already completed. Clear its queue entry.");
      if (Directory.Exists(Path.Combine(ToolDirectory, Submitted.Id + ".pending")))
        throw new InvalidOperationException("The native content publication was interrupted. Cancel its queue entry.");
      RequireInstalledIdentity(Submitted.Identity);
      if (Peak.Quicksave.ShouldUseSaveData)
        throw new InvalidOperationException("Native content requests require a fresh normal run, not Continue.");
      // SHA-256 of the serialized settings; it is compared below and recorded in every result so
      // output can be matched to the settings that produced it.
      var Settings = Hash(SerializedRunSettings);
      ClaimedRequest = new(Submitted, RequestFile, Settings, Ascent);
      // Current and Ticket are set before the cancellation check so a cancelled request is
      // published as Cancelled through Finish instead of only being released.
      Current = new Startup(ClaimedRequest);
      Ticket = ClaimedRequest.Ticket;
      if (ClaimedRequest.ReadCancellationReason() is { } ClaimCancellation)
        throw new OperationCanceledException(ClaimCancellation);
      // Thumbnail requests accept whatever ascent and settings the player chose; those values are
      // only recorded in the catalog.
      if (Submitted.Kind == NativeContentPickKind.Thumbnail) return null;
      if (Submitted.Ascent != Ascent || Submitted.NativeRunSettingsSha256 != Settings)
        throw new InvalidOperationException("The native run settings or ascent differ from the requested preview.");
      if (!RunConfigurationCodec.TryParse(
            Submitted.Configuration,
            out var Configuration,
            out var ConfigurationFailure))
        throw new InvalidOperationException(ConfigurationFailure);
      var Layout = Configuration.Layout;
      // Protocol revisions come from the request, but a new GUID string is generated on every
      // call, so two startups from the same request get different protocol values.
      return new(
        new(
          Configuration.Protocol.ProtocolRevision,
          Configuration.Protocol.SegmentManifestRevision,
          Configuration.Protocol.LayoutManifestRevision,
          System.Guid.NewGuid().ToString("N")),
        new(
          MapQuicksave.SeedFromText(Submitted.SeedText),
          Layout.ReplaceGenerated,
          Layout.SelectedLayoutId,
          Layout.IsLibraryBase,
          Layout.Order,
          Layout.OrderEnabled,
          Layout.Generative,
          Layout.Infinite,
          Layout.Repeatable,
          Layout.Chances,
          Layout.Scale,
          Layout.BeginIndex,
          Layout.RemoveOld),
        Configuration.Terminal,
        Configuration.Environment,
        Configuration.LazyGeneration,
        Configuration.Biomes);
    }
    catch (Exception Exception)
    {
      // A null ClaimedRequest means the failure came before the claim, so only the opened request
      // file is released and no result directory is written.
      if (ClaimedRequest == null)
        RequestFile.Dispose();
      else
      {
        var Claim = ClaimedRequest;
        // The original exception is passed as the cause so that, if publishing also fails, both
        // are reported in one AggregateException; otherwise the original is rethrown below.
        Finish(Claim, new()
        {
          Schema = "JALLETIX/native-content-result/v1",
          RequestId = ClaimedRequest.Request.Id,
          Identity = ClaimedRequest.Request.Identity,
          Outcome = Exception is OperationCanceledException ? "Cancelled" : "Rejected",
          Failure = Exception.Message
        }, Exception);
      }
      throw;
    }
  }

  /// <summary>
  /// Receives the configuration the run actually resolved. A stale ticket, or any phase other than
  /// Startup, is ignored.
  /// </summary>
  internal static void ConfigurationCaptured(
    StartupTicket Ticket,
    ResolvedRunConfiguration Configuration)
  {
    if (Current is not Startup CurrentStartup ||
        !ReferenceEquals(Ticket, CurrentStartup.Claim.Ticket))
      return;
    if (!MapQuicksave.RuntimeMapProcessingRequired(Configuration))
    {
      var Rejected = new InvalidOperationException(
        "Native content export and preview require a JALLETIX-processed layout. " +
        "Select one before starting the run.");
      // FailTool publishes the Rejected result and clears Current before the throw aborts the
      // caller's startup.
      FailTool(Rejected);
      throw Rejected;
    }
    // Non-thumbnail kinds become a Preview; Thumbnail requests become the Export phase that
    // collects catalog entries.
    Current = CurrentStartup.Claim.Request.Kind != NativeContentPickKind.Thumbnail
      ? new Preview(CurrentStartup.Claim, Configuration)
      : new Export(CurrentStartup.Claim, Configuration);
  }

  internal static void CaptureForceContent()
  {
    if (Current is Export Export) NativeSpawnCatalog.ProjectContent(Export.Entries);
  }

  internal static void CaptureMaterials(NativeVisualCatalog.Inventory Inventory)
  {
    if (Current is Export Export)
      Export.Materials = Inventory.Materials.Export(CaptureItemIcon);
  }

  /// <summary>
  /// Must only be called while Current is an Export; in any other phase the cast throws. Entries
  /// that share a texture share one IconCapture, so each texture is read back once and every entry
  /// gets the same image.
  /// </summary>
  internal static void CaptureItemIcon(NativeContentEntry Entry, Texture2D Icon)
  {
    var Export = (Export)Current;
    if (Export.Claim.ReadCancellationReason() is { } Cancellation)
      throw new OperationCanceledException(Cancellation);
    // A null or destroyed texture fails this Unity object test.
    if (!Icon)
    {
      Entry.ImageAbsence = "This asset has no 2D texture preview.";
      return;
    }
    if (Export.IconSources.TryGetValue(Icon, out var Capture))
      Capture.Entries.Add(Entry);
    else
    {
      Capture = new(Entry, Icon);
      Export.IconSources.Add(Icon, Capture);
      Export.Icons.Enqueue(Capture);
    }
  }

  /// <summary>
  /// Handles at most one queued icon per call. Current becomes an IconReadback until IconCompleted
  /// hands it back to this IconPending batch, so Tick submits nothing more in the meantime. An
  /// empty queue completes the export.
  /// </summary>
  static void SubmitIcon(IconPending Batch)
  {
    if (Batch.Export.Icons.Count == 0)
    {
      CompleteExport(Batch.Export, Batch.Run);
      return;
    }
    var Capture = Batch.Export.Icons.Dequeue();
    var Texture = Capture.Texture;
    if (!Texture) throw new InvalidOperationException("The native texture was destroyed before export.");
    // Caps the longer side at 512 pixels and never enlarges. A 1024x256 texture gives Scale 0.5
    // and a 512x128 copy; a 300x200 texture gives Scale 1. The Max(1, ...) keeps a thin side at
    // one pixel, as for 2000x1, which would otherwise truncate from 0.256 to 0.
    var Scale = Math.Min(1f, 512f / Math.Max(Texture.width, Texture.height));
    var Width = Math.Max(1, (int)(Texture.width * Scale));
    var Height = Math.Max(1, (int)(Texture.height * Scale));
    var SourceFormat = Texture.graphicsFormat;
    // The readback format is 8-bit RGBA and matches whether the source is sRGB, so the PNG keeps
    // the source's color encoding.
    var Format = GraphicsFormatUtility.IsSRGBFormat(SourceFormat)
      ? GraphicsFormat.R8G8B8A8_SRGB
      : GraphicsFormat.R8G8B8A8_UNorm;
    // Unsupported devices only mark these entries and leave Current as the batch, so the next Tick
    // moves on to the next icon.
    if (!SystemInfo.supportsAsyncGPUReadback || !SystemInfo.IsFormatSupported(Format, GraphicsFormatUsage.ReadPixels))
    {
      Capture.SetImageAbsence("This graphics device cannot read the native texture.");
      return;
    }
    // A blit into a render target is needed when the image must shrink or the source format itself
    // cannot be read back.
    var Conversion = Scale < 1f || !SystemInfo.IsFormatSupported(SourceFormat, GraphicsFormatUsage.ReadPixels);
    if (Conversion && !SystemInfo.IsFormatSupported(Format, GraphicsFormatUsage.Render))
    {
      Capture.SetImageAbsence("This graphics device cannot convert the native texture.");
      return;
    }
    var Copy = new IconReadback(Batch, Capture);
    // Set before any GPU work so that a Cancel arriving now only records a reason on this readback
    // instead of finishing the claim underneath it.
    Current = Copy;
    // The graphics device owns the readback after submission. Publication may
    // outlive this main-thread frame, so disposing before its completion
    // callback would invalidate a required native allocation.
    try
    {
      if (Conversion)
      {
        Copy.Target = new(Width, Height, 0, Format);
        if (!Copy.Target.Create()) throw new InvalidOperationException("The texture preview render target could not be created.");
        using var Commands = new CommandBuffer();
        Commands.Blit(Texture, Copy.Target);
        // The blit runs with sRGB writes matching the target, and the previous global GL state is
        // restored even if execution throws.
        var WasSRGBWrite = GL.sRGBWrite;
        try
        {
          GL.sRGBWrite = Copy.Target.sRGB;
          Graphics.ExecuteCommandBuffer(Commands);
        }
        finally
        {
          GL.sRGBWrite = WasSRGBWrite;
        }
      }
      // A cancellation recorded during the blit is applied before any readback is requested.
      // Current goes back to the batch first so that Cancel finishes the claim instead of
      // deferring again.
      if (Copy.CancellationReason is { } Cancellation)
      {
        Current = Batch;
        Cancel(Cancellation);
        return;
      }
      var Source = Copy.Target ? (UnityEngine.Texture)Copy.Target : Texture;
      AsyncGPUReadback.Request(Source, 0, Format, Result => IconCompleted(Copy, Result, SourceFormat, Format));
    }
    catch
    {
      if (ReferenceEquals(Current, Copy)) Current = Batch;
      throw;
    }
    finally
    {
      // The render target is kept only when a readback was requested and Current is still Copy;
      // every other exit releases it here.
      if (!ReferenceEquals(Current, Copy)) Copy.ReleaseTarget();
    }
  }

  /// <summary>
  /// Completion callback for one readback. On every path it restores the batch as Current, and it
  /// applies any cancellation recorded while the GPU work was in flight once ownership is back with
  /// the batch.
  /// </summary>
  static void IconCompleted(
    IconReadback Copy,
    AsyncGPUReadbackRequest Readback,
    GraphicsFormat SourceFormat,
    GraphicsFormat Format)
  {
    if (!ReferenceEquals(Current, Copy))
      throw new InvalidOperationException("A native icon readback lost its owned completion callback.");
    try
    {
      // Checks both a deferred Cancel and the request's own expiry or cancel file.
      if ((Copy.CancellationReason ?? Copy.Claim.ReadCancellationReason()) is { } Cancellation)
      {
        Current = Copy.Batch;
        Cancel(Cancellation);
        return;
      }
      // A failed read only marks these entries; the export continues with the next icon.
      if (Readback.hasError)
      {
        Copy.Icon.SetImageAbsence("The native texture could not be read from the graphics device.");
        return;
      }
      using var Pixels = ImageConversion.EncodeNativeArrayToPNG(
        Readback.GetData<byte>(),
        Format,
        (uint)Readback.width,
        (uint)Readback.height);
      if (Pixels.Length == 0)
        throw new InvalidOperationException("The native icon encoder returned an empty PNG.");
      var ImageSha256 = Hash(Pixels.AsReadOnlySpan());
      var ImageFile = ImageSha256 + ".png";
      // Image files are named by content hash, so identical PNGs from different textures are
      // written once per claim.
      if (!Copy.Claim.HasStagedFile(ImageFile)) Copy.Claim.PublishBytes(ImageFile, Pixels.AsReadOnlySpan());
      foreach (var Entry in Copy.Icon.Entries)
      {
        Entry.ImageSha256 = ImageSha256;
        Entry.ImageFile = ImageFile;
        Entry.PoseProvenance = "Uses the item's inventory icon, not its 3D model.";
        Entry.LightingProvenance = $"Uses the icon's original colors. Source format: {SourceFormat}; readback format: {Format}.";
        // The fingerprint covers the entry's identity fields and the image hash, so it changes
        // when either changes.
        Entry.Fingerprint = ManifestEncoding.CreateRevision(Writer =>
        {
          Writer.Write("JALLETIX/NativeItemIcon/v1");
          Writer.Write(Entry.ItemId);
          Writer.Write(Entry.Name);
          Writer.Write(Entry.ComponentType);
          Writer.Write(Entry.ComponentAssembly);
          Writer.Write(ImageSha256);
        });
        // Clears the placeholder set when the entry was recorded.
        Entry.ImageAbsence = "";
      }
    }
    catch (Exception Exception)
    {
      // The batch is restored first so FailTool finds the owning claim and publishes Rejected.
      Current = Copy.Batch;
      FailTool(Exception);
    }
    finally
    {
      Copy.ReleaseTarget();
      if (ReferenceEquals(Current, Copy))
      {
        Current = Copy.Batch;
        // A Cancel that arrived while this callback held ownership only set a reason; it is
        // applied now.
        if (Copy.CancellationReason is { } Cancellation) Cancel(Cancellation);
      }
    }
  }

  /// <summary>
  /// For any active claim, re-verifies that the tool bundle still matches the request's identity; a
  /// mismatch ends the claim as Rejected and rethrows to the caller.
  /// </summary>
  internal static void AcceptLiveCatalog()
  {
    if (Current == null) return;
    try { BiomeRegistration.RequireToolBundle(Current.Claim.Request.Identity.BundleFile, Current.Claim.Request.Identity.BundleSha256); }
    catch (Exception Exception) { FailTool(Exception); throw; }
  }

  internal static void CaptureRig(string Actor, NativeEntitySkinDescriptor Descriptor)
  {
    if (Current is Export Export) Export.Rigs.Add(Descriptor.Project(Actor));
  }

  /// <summary>
  /// Records an image-less entry during Export; every other phase ignores it.
  /// </summary>
  internal static void CaptureRecipe(
    NativeContentPickKind Kind,
    string Id,
    string Name,
    string Fingerprint = "")
  {
    if (Current is not Export Export) return;
    Export.Entries.Add(new()
    {
      Kind = Kind,
      Id = Id,
      Name = Name,
      Fingerprint = Fingerprint,
      ImageAbsence = Kind == NativeContentPickKind.Visual
        ? "Atmosphere previews require the generated biome to be rendered in PEAK."
        : ThumbnailAbsence
    });
  }

  /// <summary>
  /// Runs once the icon queue is empty. Entries sort by Kind and then ordinal Id, and rigs by
  /// ordinal Actor, so the catalog does not depend on capture order.
  /// </summary>
  static void CompleteExport(Export Export, MapRun Run)
  {
    if (Export.Claim.ReadCancellationReason() is { } Cancellation) { Cancel(Cancellation); return; }
    var Entries = Export.Entries.ToArray();
    var Rigs = Export.Rigs.ToArray();
    Array.Sort(Entries, (Left, Right) =>
    {
      var Primary = Left.Kind.CompareTo(Right.Kind);
      return Primary != 0 ? Primary : StringComparer.Ordinal.Compare(Left.Id, Right.Id);
    });
    Array.Sort(Rigs, (Left, Right) => StringComparer.Ordinal.Compare(Left.Actor, Right.Actor));
    var Catalog = new NativeContentCatalog
    {
      Schema = "JALLETIX/native-content-catalog/v1",
      RequestId = Export.Claim.Request.Id,
      Identity = Export.Claim.Request.Identity,
      Configuration = RunConfigurationCodec.Serialize(Export.Configuration),
      ResolvedSeed = Export.Configuration.Layout.Seed,
      NativeRunSettingsSha256 = Export.Claim.SettingsSha256,
      Ascent = Export.Claim.Ascent,
      Entries = Entries,
      Rigs = Rigs,
      Materials = Export.Materials,
      Occurrences = Array.ConvertAll(Run.Slots, Slot => new NativeContentOccurrence
      {
        SlotIndex = Slot.Index,
        OccurrenceRequestIndex = Slot.Occurrence.RequestIndex,
        SourceId = Slot.Source.Id
      })
    };
    // The catalog is capped at 16777216 bytes of UTF-8. Larger output throws, and Tick's handler
    // rejects the claim through FailTool.
    Export.Claim.PublishJson("catalog.json", Catalog, 16777216);
    Finish(Export.Claim, new()
    {
      Schema = "JALLETIX/native-content-result/v1",
      RequestId = Catalog.RequestId,
      Identity = Catalog.Identity,
      Outcome = "Exported",
      Configuration = Catalog.Configuration,
      ResolvedSeed = Catalog.ResolvedSeed,
      NativeRunSettingsSha256 = Catalog.NativeRunSettingsSha256,
      Ascent = Catalog.Ascent
    });
  }

  /// <summary>
  /// Only the run that is Map.CurrentRun and shares this claim's generation epoch advances the
  /// state. An Export moves on to icon readback, while a Preview waits for the exact requested slot
  /// and then for a rendered camera frame.
  /// </summary>
  internal static void ObserveReadyCurrent(MapRun Run)
  {
    if (!ReferenceEquals(Map.CurrentRun, Run)) return;
    try
    {
      if (Current is Export Export)
      {
        if (Run.Configuration.Protocol.GenerationEpoch ==
              Export.Configuration.Protocol.GenerationEpoch &&
            Run.ReadyCurrentSlot != null)
        {
          // CaptureItemIcon requires an Export, so no more textures can arrive after this
          // transition; the lookup is dropped while the queue keeps its captures.
          Export.IconSources.Clear();
          Current = new IconPending(Export, Run);
        }
        return;
      }
      if (Current is not Preview Preview ||
          Run.Configuration.Protocol.GenerationEpoch !=
            Preview.Configuration.Protocol.GenerationEpoch)
        return;
      if (Preview.Claim.ReadCancellationReason() is { } Cancellation)
      {
        Cancel(Cancellation);
        return;
      }
      var Request = Preview.Claim.Request;
      var Slot = Run.ReadyCurrentSlot;
      // Any other slot, occurrence or source is not the requested one; the method waits for a
      // later call.
      if (Slot == null || Slot.Index != Request.SlotIndex ||
          Slot.Occurrence.RequestIndex != Request.OccurrenceRequestIndex ||
          Slot.Source.Id != Request.SourceId)
        return;
      var Camera = MainCamera.instance ? MainCamera.instance.cam : null;
      if (!Camera)
      {
        Cancel("The completed occurrence has no native game camera.");
        return;
      }
      // Capture is triggered from the render pipeline so it follows a frame in which this camera
      // actually drew.
      Current = new AwaitingRender(Preview, Run, Slot, Camera);
      RenderPipelineManager.endCameraRendering += CameraRendered;
    }
    catch (Exception Exception) { FailTool(Exception); }
  }

  /// <summary>
  /// Called for each camera render. Only the first completed render of the recorded camera outside
  /// a loading screen starts the capture, and the handler then unsubscribes itself.
  /// </summary>
  static void CameraRendered(ScriptableRenderContext Context, Camera Camera)
  {
    if (Current is not AwaitingRender Source)
      return;
    if (!ReferenceEquals(Camera, Source.Camera) || LoadingScreenHandler.loading) return;
    RenderPipelineManager.endCameraRendering -= CameraRendered;
    // Rendering records the frame number and the camera matrices at this moment; CaptureFrame
    // rejects a screenshot taken in any other frame.
    var Render = new Rendering(Source);
    Current = Render;
    try { Plugin.StartRoutine(CaptureFrame(Render)); }
    catch (Exception Exception) { FailTool(Exception); }
  }

  /// <summary>
  /// Waits for the end of the frame, rechecks that the run, slot, camera and frame are unchanged,
  /// then publishes preview.png and the result. Finish clears Current whenever it runs, so the
  /// cleanup in the outer finally acts only when the coroutine ends without reaching Finish, such
  /// as when it is stopped during the wait.
  /// </summary>
  static IEnumerator CaptureFrame(Rendering Render)
  {
    Texture2D Pixels = null;
    try
    {
      yield return new WaitForEndOfFrame();
      var Source = Render.Source;
      var Run = Source.Run;
      var Cancellation = Render.CancellationReason ?? Render.Claim.ReadCancellationReason();
      if (Cancellation != null ||
          !ReferenceEquals(Map.CurrentRun, Run) ||
          !ReferenceEquals(Run.ReadyCurrentSlot, Source.Slot) ||
          !Source.Camera || !MainCamera.instance ||
          !ReferenceEquals(MainCamera.instance.cam, Source.Camera) ||
          LoadingScreenHandler.loading || Time.frameCount != Render.Frame)
      {
        Finish(Render.Claim,
          CreateResult(Render, "Cancelled", Cancellation ?? "The rendered occurrence changed before capture."));
        yield break;
      }
      NativeContentResult Result;
      try
      {
        Pixels = ScreenCapture.CaptureScreenshotAsTexture();
        if (!Pixels) throw new InvalidOperationException("PEAK did not produce a rendered display capture.");
        // The PNG hash and dimensions go into the result so the published file can be checked
        // against it.
        var Bytes = Pixels.EncodeToPNG();
        Result = CreateResult(Render, "Rendered", "");
        Result.ImageFile = "preview.png";
        Result.ImageSha256 = Hash(Bytes);
        Result.ImageWidth = Pixels.width;
        Result.ImageHeight = Pixels.height;
        Render.Claim.PublishBytes(Result.ImageFile, Bytes);
      }
      catch (Exception Exception)
      {
        // A rejected image must never strand an unpublished claim.
        Render.Claim.DiscardUnpublished();
        Result = CreateResult(Render, "Rejected", Exception.Message);
      }
      Finish(Render.Claim, Result);
    }
    finally
    {
      // The screenshot texture is destroyed on every exit.
      if (Pixels) UnityEngine.Object.Destroy(Pixels);
      if (ReferenceEquals(Current, Render))
      {
        try
        {
          // Staged files are removed before a Cancelled result is published, and the claim is
          // disposed even if that publication fails; such a failure is only logged.
          Render.Claim.DiscardUnpublished();
          Finish(Render.Claim, CreateResult(
            Render,
            "Cancelled",
            Render.CancellationReason ?? "The owned preview capture was stopped."));
        }
        catch (Exception Exception) { Plugin.JALLETIXLog.LogError(Exception); }
        finally
        {
          Render.Claim.Dispose();
          if (ReferenceEquals(Current, Render)) Current = null;
        }
      }
    }
  }

  /// <summary>
  /// Builds the common shape of every preview result, so Cancelled and Rejected previews carry the
  /// same seed, configuration, occurrence, frame and camera context as Rendered ones.
  /// </summary>
  static NativeContentResult CreateResult(Rendering Render, string Outcome, string Failure)
  {
    var Source = Render.Source;
    var Claim = Render.Claim;
    return new()
    {
      Schema = "JALLETIX/native-content-result/v1",
      RequestId = Claim.Request.Id,
      Identity = Claim.Request.Identity,
      Outcome = Outcome,
      Failure = Failure,
      SeedText = Claim.Request.SeedText,
      ResolvedSeed = Source.Run.Configuration.Layout.Seed,
      Configuration = RunConfigurationCodec.Serialize(Source.Run.Configuration),
      SlotIndex = Source.Slot.Index,
      SourceId = Source.Slot.Source.Id,
      OccurrenceRequestIndex = Source.Slot.Occurrence.RequestIndex,
      RenderedFrame = Render.Frame,
      CameraWorldPose = Render.CameraWorldPose,
      CameraProjection = Render.CameraProjection,
      NativeRunSettingsSha256 = Claim.SettingsSha256,
      Ascent = Claim.Ascent
    };
  }

  /// <summary>
  /// Cancels only when the released run belongs to this claim's generation. The Startup phase maps
  /// to null and is never cancelled here.
  /// </summary>
  internal static void RunReleased(MapRun Run)
  {
    var Configuration = Current switch
    {
      Export Export => Export.Configuration,
      IconPending Pending => Pending.Export.Configuration,
      IconReadback Readback => Readback.Batch.Export.Configuration,
      Preview Preview => Preview.Configuration,
      AwaitingRender Awaiting => Awaiting.Preview.Configuration,
      Rendering Rendering => Rendering.Source.Preview.Configuration,
      _ => null
    };
    if (Configuration?.Protocol.GenerationEpoch ==
          Run.Configuration.Protocol.GenerationEpoch)
      Cancel("The preview run was released before capture completed.");
  }

  /// <summary>
  /// Before the preview run proceeds, checks that the requested slot index exists and holds the
  /// requested source and occurrence. A mismatch publishes Rejected and throws to stop the run.
  /// </summary>
  internal static void BindRun(MapRun Run)
  {
    if (Current is not Preview Preview ||
        Run.Configuration.Protocol.GenerationEpoch !=
          Preview.Configuration.Protocol.GenerationEpoch)
      return;
    var Request = Preview.Claim.Request;
    if (Request.SlotIndex >= Run.Slots.Length ||
        Run.Slots[Request.SlotIndex].Source.Id != Request.SourceId ||
        Run.Slots[Request.SlotIndex].Occurrence.RequestIndex != Request.OccurrenceRequestIndex)
    {
      var Failure = new InvalidOperationException(
        "The prepared layout differs from the requested preview occurrence.");
      FailTool(Failure);
      throw Failure;
    }
  }

  /// <summary>
  /// Ends the active claim as Cancelled. IconReadback and Rendering only keep the first reason,
  /// because a GPU callback or coroutine still owns the work and applies it on completion; clearing
  /// the icon queue stops further submissions.
  /// </summary>
  internal static void Cancel(string Failure)
  {
    if (Current == null) return;
    if (Current is IconReadback ActiveReadback)
    {
      ActiveReadback.CancellationReason ??= Failure;
      ActiveReadback.Batch.Export.Icons.Clear();
      return;
    }
    if (Current is Rendering Active)
    {
      Active.CancellationReason ??= Failure;
      return;
    }
    // Covers the AwaitingRender phase; removing a handler that is not attached has no effect.
    RenderPipelineManager.endCameraRendering -= CameraRendered;
    var Claim = Current.Claim;
    try
    {
      Claim.DiscardUnpublished();
      Finish(Claim, new()
      {
        Schema = "JALLETIX/native-content-result/v1",
        RequestId = Claim.Request.Id,
        Identity = Claim.Request.Identity,
        Outcome = "Cancelled",
        Failure = Failure
      });
    }
    catch (Exception Exception) { Plugin.JALLETIXLog.LogError(Exception); }
    finally
    {
      Claim.Dispose();
      if (ReferenceEquals(Current?.Claim, Claim)) Current = null;
    }
  }

  /// <summary>
  /// Handles a startup error reported by the caller, and ignores it unless the ticket still owns
  /// Current. In-flight readbacks and renders defer as in Cancel; every other phase is rejected at
  /// once.
  /// </summary>
  internal static void StartupFailed(StartupTicket Ticket, Exception Failure)
  {
    if (Current is not { } ActiveWork || !ReferenceEquals(Ticket, ActiveWork.Claim.Ticket))
      return;
    if (ActiveWork is IconReadback ActiveReadback)
    {
      ActiveReadback.CancellationReason ??= Failure.Message;
      ActiveReadback.Batch.Export.Icons.Clear();
    }
    else if (ActiveWork is Rendering Active) Active.CancellationReason ??= Failure.Message;
    else FailTool(Failure);
  }

  /// <summary>
  /// Checks the claim's expiry and cancel file, and submits the next icon while a batch is pending.
  /// Once a readback or render has a recorded reason, polling stops so Cancel is not applied again
  /// before its owner finishes.
  /// </summary>
  internal static void Tick()
  {
    if (Current is Rendering { CancellationReason: not null } ||
        Current is IconReadback { CancellationReason: not null })
      return;
    if (Current is { } ActiveWork &&
        ActiveWork.Claim.ReadCancellationReason() is { } Cancellation)
    {
      Cancel(Cancellation);
    }
    else if (Current is IconPending Pending)
    {
      try { SubmitIcon(Pending); }
      catch (Exception Exception) { FailTool(Exception); }
    }
  }

  /// <summary>
  /// Ends the active claim as Rejected, or as Cancelled for an OperationCanceledException; with no
  /// active work the failure is only logged. A publication failure is logged together with the
  /// original, and the claim is still disposed and released.
  /// </summary>
  static void FailTool(Exception Failure)
  {
    RenderPipelineManager.endCameraRendering -= CameraRendered;
    var ActiveWork = Current;
    if (ActiveWork == null)
    {
      Plugin.JALLETIXLog.LogError(Failure);
      return;
    }
    try
    {
      ActiveWork.Claim.DiscardUnpublished();
      Finish(ActiveWork.Claim, new()
      {
        Schema = "JALLETIX/native-content-result/v1",
        RequestId = ActiveWork.Claim.Request.Id,
        Identity = ActiveWork.Claim.Request.Identity,
        Outcome = Failure is OperationCanceledException ? "Cancelled" : "Rejected",
        Failure = Failure.Message
      });
    }
    catch (Exception Cleanup)
    {
      Plugin.JALLETIXLog.LogError(new AggregateException(
        "Native content publication or queue cleanup failed.",
        Failure, Cleanup));
    }
    finally
    {
      ActiveWork.Claim.Dispose();
      if (ReferenceEquals(Current?.Claim, ActiveWork.Claim)) Current = null;
    }
  }

  /// <summary>
  /// Order matters: result.json is written first because it creates the pending directory that
  /// ArchiveRequest writes into, and the directory move then places everything under the request Id
  /// in one step. Only after the move are the queued request and any .cancel file removed. A
  /// failure before the move discards the staged files, and the claim is always disposed and
  /// released from Current.
  /// </summary>
  static void Finish(Claim Claim, NativeContentResult Result, Exception Cause = null)
  {
    var Published = false;
    try
    {
      Claim.PublishJson("result.json", Result, 131072);
      Claim.ArchiveRequest();
      Directory.Move(Claim.Directory, Path.Combine(ToolDirectory, Claim.Request.Id));
      Published = true;
      Claim.DeleteQueuedInput();
      var CancelPath = Path.Combine(ToolDirectory, Claim.Request.Id + ".cancel");
      if (File.Exists(CancelPath)) File.Delete(CancelPath);
    }
    catch (Exception Exception)
    {
      Exception Cleanup = null;
      if (!Published)
      {
        try { Claim.DiscardUnpublished(); }
        catch (Exception Discard) { Cleanup = Discard; }
      }
      // If there is a cause or a cleanup failure, every exception is kept in one
      // AggregateException; otherwise the publication failure is rethrown unchanged.
      if (Cause != null || Cleanup != null)
      {
        var Failures = new List<Exception>();
        if (Cause != null) Failures.Add(Cause);
        Failures.Add(Exception);
        if (Cleanup != null) Failures.Add(Cleanup);
        throw new AggregateException(
          "Native content publication or cleanup failed.",
          Failures);
      }
      throw;
    }
    finally
    {
      Claim.Dispose();
      if (ReferenceEquals(Current?.Claim, Claim)) Current = null;
    }
  }

  /// <summary>
  /// The request must name the loaded runtime exactly: the module version id, the Unity version and
  /// the SHA-256 of the assembly file all have to match before the tool bundle is checked.
  /// </summary>
  static void RequireInstalledIdentity(NativeContentIdentity Identity)
  {
    var Runtime = typeof(Plugin).Assembly;
    if (Runtime.ManifestModule.ModuleVersionId.ToString("D") != Identity.RuntimeMvid ||
        Application.unityVersion != Identity.UnityVersion ||
        HashFile(Runtime.Location) != Identity.RuntimeSha256)
      throw new InvalidOperationException(
        "The installed JALLETIX runtime or Unity version differs from the native content request.");
    BiomeRegistration.RequireToolBundle(Identity.BundleFile, Identity.BundleSha256);
  }

  internal static string HashFile(string Path)
  {
    using var File = System.IO.File.OpenRead(Path);
    using var Digest = SHA256.Create();
    return NativeContentArtifact.Hex(Digest.ComputeHash(File));
  }

  /// <summary>
  /// Hashes into a 32-byte stack buffer; a reported length other than 32 is treated as failure.
  /// </summary>
  internal static string Hash(ReadOnlySpan<byte> Bytes)
  {
    using var Digest = SHA256.Create();
    Span<byte> Destination = stackalloc byte[32];
    if (!Digest.TryComputeHash(Bytes, Destination, out var Length) || Length != Destination.Length)
      throw new InvalidOperationException("SHA-256 did not produce its required 32-byte digest.");
    return NativeContentArtifact.Hex(Destination);
  }

  /// <summary>
  /// Copies all 16 elements in the order of Matrix4x4's single-index indexer.
  /// </summary>
  static float[] Matrix(Matrix4x4 Value)
  {
    var Result = new float[16];
    for (var Index = 0; Index < Result.Length; Index++) Result[Index] = Value[Index];
    return Result;
  }

  /// <summary>
  /// Carries no data; it is only compared by reference.
  /// </summary>
  internal sealed class StartupTicket;

  /// <summary>
  /// One claimed request, holding its queued input file and the files staged under
  /// "&lt;Id&gt;.pending". StagedFiles lists every file written so DiscardUnpublished can roll back
  /// an unfinished publication.
  /// </summary>
  sealed class Claim : IDisposable
  {
    internal readonly NativeContentRequest Request;
    internal readonly StartupTicket Ticket = new();
    internal readonly string Directory;
    internal readonly string SettingsSha256;
    internal readonly int Ascent;
    readonly NativeContentRequestFile RequestFile;
    readonly List<string> StagedFiles = new();

    internal Claim(
      NativeContentRequest Request,
      NativeContentRequestFile RequestFile,
      string SettingsSha256,
      int Ascent)
    {
      this.Request = Request;
      this.RequestFile = RequestFile;
      this.SettingsSha256 = SettingsSha256;
      this.Ascent = Ascent;
      Directory = Path.Combine(ToolDirectory, Request.Id + ".pending");
    }

    /// <summary>
    /// Expiry is checked before the cancel file, so an expired request reports expiry even when it
    /// was also cancelled.
    /// </summary>
    internal string ReadCancellationReason()
    {
      if (DateTime.UtcNow.Ticks >= Request.ExpiresUtcTicks)
        return "The native content request expired.";
      return File.Exists(Path.Combine(ToolDirectory, Request.Id + ".cancel"))
        ? "The native content request was cancelled."
        : null;
    }

    internal void ArchiveRequest()
    {
      var Destination = Path.Combine(Directory, "request.json");
      // CreateNew fails if the file already exists. The path is recorded before copying so a
      // partial copy is still discarded.
      using var Output = File.Open(Destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
      StagedFiles.Add(Destination);
      RequestFile.CopyTo(Output);
      // Flush(true) asks the OS to write through to disk before the directory is moved.
      Output.Flush(true);
    }

    internal void DiscardUnpublished()
    {
      foreach (var StagedFile in StagedFiles) File.Delete(StagedFile);
      StagedFiles.Clear();
      // The non-recursive delete throws if anything not listed remains in the directory.
      if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, false);
    }

    internal void PublishJson(string FileName, object Value, int MaximumBytes)
    {
      var Text = NativeContentArtifact.Serialize(Value);
      // The limit counts encoded bytes, not characters: result.json allows 131072 and catalog.json
      // 16777216.
      if (StrictUtf8.GetByteCount(Text) > MaximumBytes)
        throw new InvalidOperationException("The native content artifact exceeds its metadata size limit.");
      PublishBytes(FileName, StrictUtf8.GetBytes(Text));
    }

    /// <summary>
    /// Lets an icon whose hash-named PNG is already staged skip a second write.
    /// </summary>
    internal bool HasStagedFile(string FileName) =>
      StagedFiles.Contains(Path.Combine(Directory, FileName));

    internal void PublishBytes(string FileName, ReadOnlySpan<byte> Bytes)
    {
      System.IO.Directory.CreateDirectory(Directory);
      var Path = System.IO.Path.Combine(Directory, FileName);
      using var Output = File.Open(Path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
      // Recorded before writing, so a failed write still leaves the file listed for discard.
      StagedFiles.Add(Path);
      Output.Write(Bytes);
      Output.Flush(true);
    }

    /// <summary>
    /// Called only after the pending directory has been moved to its final name.
    /// </summary>
    internal void DeleteQueuedInput() => RequestFile.DeleteAfterPublication();

    public void Dispose() => RequestFile.Dispose();
  }

  /// <summary>
  /// Base of every phase; each phase passes on the Claim it was built from.
  /// </summary>
  abstract class Work(Claim Claim)
  {
    internal Claim Claim { get; } = Claim;
  }

  sealed class Startup(Claim Claim) : Work(Claim);

  /// <summary>
  /// Collects catalog data until icon readback starts. CaptureMaterials replaces Materials as a
  /// whole.
  /// </summary>
  sealed class Export(Claim Claim, ResolvedRunConfiguration Configuration) : Work(Claim)
  {
    internal readonly ResolvedRunConfiguration Configuration = Configuration;
    internal readonly List<NativeContentEntry> Entries = new();
    internal readonly List<NativeContentRig> Rigs = new();
    internal NativeContentMaterial[] Materials = Array.Empty<NativeContentMaterial>();
    /// <summary>
    /// Icons keeps first-seen order for submission, while IconSources maps each texture to its
    /// capture so duplicates merge.
    /// </summary>
    internal readonly Queue<IconCapture> Icons = new();
    internal readonly Dictionary<Texture2D, IconCapture> IconSources = new();
  }

  sealed class IconCapture(NativeContentEntry Entry, Texture2D Texture)
  {
    internal readonly Texture2D Texture = Texture;
    internal readonly List<NativeContentEntry> Entries = new() { Entry };

    internal void SetImageAbsence(string Reason)
    {
      foreach (var Entry in Entries) Entry.ImageAbsence = Reason;
    }
  }

  sealed class IconPending(Export Export, MapRun Run) : Work(Export.Claim)
  {
    internal readonly Export Export = Export;
    internal readonly MapRun Run = Run;
  }

  /// <summary>
  /// GPU read of one icon in flight. Cancellation only sets CancellationReason while the readback
  /// owns the claim.
  /// </summary>
  sealed class IconReadback(IconPending Batch, IconCapture Icon) : Work(Batch.Claim)
  {
    internal readonly IconPending Batch = Batch;
    internal readonly IconCapture Icon = Icon;
    internal RenderTexture Target;
    internal string CancellationReason;

    /// <summary>
    /// The field is cleared before release, so a repeated call does nothing.
    /// </summary>
    internal void ReleaseTarget()
    {
      var ActiveTarget = Target;
      Target = null;
      if (!ActiveTarget) return;
      ActiveTarget.Release();
      UnityEngine.Object.Destroy(ActiveTarget);
    }
  }

  sealed class Preview(Claim Claim, ResolvedRunConfiguration Configuration) : Work(Claim)
  {
    internal readonly ResolvedRunConfiguration Configuration = Configuration;
  }

  /// <summary>
  /// A Preview waiting for the requested camera's next completed render.
  /// </summary>
  sealed class AwaitingRender(Preview Preview, MapRun Run, MapSlot Slot, Camera Camera) :
    Work(Preview.Claim)
  {
    internal readonly Preview Preview = Preview;
    internal readonly MapRun Run = Run;
    internal readonly MapSlot Slot = Slot;
    internal readonly Camera Camera = Camera;
  }

  /// <summary>
  /// Created at the moment the camera finished rendering; Frame lets CaptureFrame confirm that the
  /// screenshot comes from that same frame.
  /// </summary>
  sealed class Rendering : Work
  {
    internal readonly AwaitingRender Source;
    internal readonly int Frame;
    internal readonly float[] CameraWorldPose;
    internal readonly float[] CameraProjection;
    internal string CancellationReason;

    internal Rendering(AwaitingRender Source) : base(Source.Claim)
    {
      this.Source = Source;
      Frame = Time.frameCount;
      CameraWorldPose = Matrix(Source.Camera.transform.localToWorldMatrix);
      CameraProjection = Matrix(Source.Camera.projectionMatrix);
    }
  }
}
