// The functions the Users/ViewUser view calls (opened from Users/Index): the user's WorkSpaces,
// creating and copying a WorkSpace and the WorkSpace actions, each answered in the modal.
function ViewUser(samAccount) {
    return openPartial('/Users/ViewUser?id=' + encodeURIComponent(samAccount));
}

function CreateWorkSpace(samAccount) {
    return openPartial('/Users/CreateWorkspace?id=' + encodeURIComponent(samAccount));
}

function CopyWorkSpace(userToCopy, bundleId, directoryId, account) {
    return openPartial('/Users/CopyWorkSpace?' + new URLSearchParams({ userToCopy, bundleId, directoryId, account }));
}

// Posted as a form: a query's Action would lose to the route's action value.
async function WorkSpaceAction(id, samAccount, action) {
    const body = new URLSearchParams({ id, samAccount, action });
    await showAnswer(await fetch('/Workspaces/ModifyWorkspace', { method: 'post', body }), document.querySelector('#modal'));
}

// Refills a form's directory drop-down for its account and region.
async function LoadDirectories(form) {
    const query = new URLSearchParams({ accountId: form.AccountId.value, regionId: form.RegionId.value });
    const directories = await (await fetch('/Users/GetDirectoriesForAccount?' + query)).json();
    form.DirectoryId.replaceChildren(...directories.map(d => new Option(d.directoryName, d.directoryId)));
}
