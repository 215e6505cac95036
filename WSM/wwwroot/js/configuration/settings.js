// Settings: each .settings-form posts to its SaveChanges* action with fetch (the checkboxes of the
// tag helpers post "true" plus their hidden "false"); the Save button posts every form, one after
// the other, since each action saves the whole configuration row.
async function saveSettings(form) {
    const response = await fetch(form.action, { method: 'post', body: new FormData(form) });
    document.querySelector('#alertConfigArea').textContent = response.ok ? 'Saved' : 'Saving failed (' + response.status + ')';
}

document.querySelectorAll('.settings-form').forEach(form => form.addEventListener('submit', event => {
    event.preventDefault();
    saveSettings(form);
}));

document.querySelector('#btnSaveChangesEnterprise').addEventListener('click', async () => {
    for (const form of document.querySelectorAll('.settings-form')) await saveSettings(form);
});
