/*
 * Exercises profile management, report export and delivery copying through the main view model and
 * its services. Profiles are saved into the app's profiles folder. The tests count the files there
 * to confirm that edits overwrite and that invalid data is refused before anything is written. The
 * report test runs a real auto-finish first, while the delivery test builds an item and its
 * processing result by hand.
 */
using AudioFinish.Models;
using AudioFinish.Services;
using AudioFinish.ViewModels;

namespace AudioFinish.Tests;

/// <summary>Profile editing, import and export, the compliance report and delivery copies.</summary>
public sealed class ProfileReportDeliveryTests
{
    [Fact]
    public async Task EditProfile_SavesACopyOfABuiltInThenEditsTheUserProfileInPlace()
    {
        using var app = await TestApp.StartAsync();
        var vm = app.ViewModel;
        // As ProfileConfigure_Click prepares the editor's profile.
        var copy = vm.SelectedProfile!.Duplicate(app.Localization.Get("CustomProfileName"));
        copy.TargetLufs = -18;

        // Saving stores the copy as a user profile and selects it; one file appears in the
        // profiles folder.
        await vm.SaveProfileAsync(copy);

        Assert.Equal(copy.Id, vm.SelectedProfile!.Id);
        Assert.False(vm.SelectedProfile.IsBuiltIn);
        Assert.Equal("Custom profile", vm.SelectedProfileOption!.DisplayName);
        Assert.Single(Directory.GetFiles(app.ProfilesFolder));

        var edit = vm.SelectedProfile.Duplicate(vm.SelectedProfile.Name);
        // Keeping the existing Id makes the save overwrite that profile rather than add a fifth
        // option.
        edit.Id = vm.SelectedProfile.Id;
        edit.TargetLufs = -20;
        await vm.SaveProfileAsync(edit);
        Assert.Equal(4, vm.ProfileOptions.Count);
        Assert.Equal(-20, vm.SelectedProfile.TargetLufs);
        Assert.Single(Directory.GetFiles(app.ProfilesFolder));

        // A 0 LUFS target is out of range, so the save throws and the stored file keeps −20.
        edit.TargetLufs = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => vm.SaveProfileAsync(edit));
        Assert.Equal(-20, app.Profiles.LoadAll().Single(x => x.Id == edit.Id).TargetLufs);
    }

    [Fact]
    public async Task DeleteImportExportProfile_RoundTripsUnderANewIdAndRefusesInvalidFiles()
    {
        using var app = await TestApp.StartAsync();
        var vm = app.ViewModel;
        var profile = vm.SelectedProfile!.Duplicate("Audiobook");
        profile.TargetLufs = -19;
        await vm.SaveProfileAsync(profile);
        var exported = Path.Combine(app.Folder, "audiobook.json");

        await vm.ExportSelectedProfileAsync(exported);
        // Importing the exported file gives it a fresh Id, so the original and the import sit side
        // by side as options four and five.
        await vm.ImportProfileAsync(exported);

        var imported = vm.SelectedProfile!;
        Assert.NotEqual(profile.Id, imported.Id);
        Assert.Equal(("Audiobook", -19d), (imported.Name, imported.TargetLufs));
        Assert.Equal(5, vm.ProfileOptions.Count);

        vm.DeleteSelectedProfile();
        Assert.Equal(4, vm.ProfileOptions.Count);
        Assert.Single(Directory.GetFiles(app.ProfilesFolder));
        // The first option is a built-in, and deleting it leaves it in place.
        vm.SelectedProfileOption = vm.ProfileOptions[0];
        vm.DeleteSelectedProfile();
        Assert.Equal(4, vm.ProfileOptions.Count);

        // Turning −19 into −99 puts the target out of range, so the import is refused without
        // writing a file.
        File.WriteAllText(exported, File.ReadAllText(exported).Replace("-19", "-99"));
        await Assert.ThrowsAsync<InvalidDataException>(() => vm.ImportProfileAsync(exported));
        Assert.Single(Directory.GetFiles(app.ProfilesFolder));
    }

    [Fact]
    public async Task ExportReport_WritesTheProcessedRowAndVerdictAsCsvAndText()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        await vm.AddPathsAsync([app.Tone("voice.wav", 2)]);
        await app.RunAsync(vm.AutoFinishCommand);
        var csv = Path.Combine(app.Folder, "report.csv");
        var text = Path.Combine(app.Folder, "report.txt");

        // The same call writes CSV or plain text depending on the path's extension.
        await new ReportService().ExportAsync(vm.Items, vm.SelectedProfile!, csv);
        await new ReportService().ExportAsync(vm.Items, vm.SelectedProfile!, text);

        // Index 1 skips the header row. Fields are double-quoted, and the measurement basis and
        // the output's file name come before the profile name.
        var row = File.ReadAllLines(csv)[1];
        Assert.StartsWith("\"voice.wav\",\"Processed output\",\"voice_Apple Music -16 LUFS.wav\",\"Apple Music -16 LUFS\"", row);
        Assert.Contains("\"Pass\",\"Rule_IntegratedLoudness: ", row);
        var report = File.ReadAllText(text);
        Assert.Contains("Measurement basis: Processed output", report);
        Assert.Contains("Final result: Pass", report);
    }

    [Fact]
    public async Task ExportDelivery_PicksTheCheckedFileAndCopiesUnderUniqueNamesWithoutOverwriting()
    {
        using var app = await TestApp.StartAsync();
        var source = app.Tone("voice.wav", 1);
        var output = app.Tone("voice_finished.wav", 1);
        var item = new AudioFileItem { SourcePath = source };
        // Before any processing is recorded, the source file is what gets delivered.
        Assert.Equal(source, MainViewModel.DeliverySource(item));
        var analysis = new AudioAnalysisResult { FilePath = output };
        item.RecordProcessing(new ProcessingResult
        {
            SourcePath = source, OutputPath = output, Before = analysis, After = analysis,
            Compliance = new ComplianceResult { OverallStatus = ComplianceStatus.Pass }, Actions = []
        });
        // Once a processing result is recorded, its output replaces the source.
        Assert.Equal(output, MainViewModel.DeliverySource(item));

        var target = Path.Combine(Directory.CreateDirectory(Path.Combine(app.Folder, "out")).FullName, "voice_finished.wav");
        File.WriteAllText(target, "already delivered");
        // The target exists, so the copy takes the (2) suffix. Passing that name as already
        // reserved pushes the next copy to (3), even though no file exists at (2) yet.
        var second = app.Filenames.CreateUniqueDeliveryCopyPath(output, target);
        var third = app.Filenames.CreateUniqueDeliveryCopyPath(output, target, new HashSet<string> { second });
        Assert.Equal(Path.Combine(app.Folder, "out", "voice_finished (2).wav"), second);
        Assert.Equal(Path.Combine(app.Folder, "out", "voice_finished (3).wav"), third);

        await MainViewModel.CopyFileAsync(output, second);
        Assert.Equal(File.ReadAllBytes(output), File.ReadAllBytes(second));
        // An existing target is not overwritten: the copy raises IOException and the target keeps
        // its content.
        await Assert.ThrowsAsync<IOException>(() => MainViewModel.CopyFileAsync(output, target));
        Assert.Equal("already delivered", File.ReadAllText(target));
    }
}
